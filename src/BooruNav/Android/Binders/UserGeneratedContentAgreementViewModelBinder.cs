/*
 * Binds the user-generated-content agreement screen: two buttons, each closing the screen and then
 * running the matching view model command. There are no listened-for properties, so the bind-time
 * replay and DoEnforceUpdate pass an empty list, and DoViewModel_PropertyChanged has no cases.
 * DoUnbind detaches the click and PropertyChanged handlers before releasing both buttons.
 */
using System;
using System.ComponentModel;

using Android.Widget;

using BooruNav.Helpers;

namespace BooruNav.Android.Binders
{
    internal class UserGeneratedContentAgreementViewModelBinder : DalbeNia.Emvvm.Binders.SimpleViewModelBinder<ViewModels.UserGeneratedContentAgreementViewModel>
    {
        #region Binder Property Helpers
        private readonly static string[] listeningViewModelProperties = new string[]
        {
        };
        #endregion

        #region GetViews
        Button btnNoIRefuse;
        Button btnYesIAgree;
        #endregion

        /// <summary>
        /// Passes two image view ids and both buttons to ThemeHelper.ApplyThemeTo. It is called at
        /// the end of DoBind, after the buttons have been looked up, so the array holds the real
        /// views.
        /// </summary>
        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(Activity,
                new int[] { Resource.Id.imageView214, Resource.Id.imageView205 },
                null, null, null, null,
                null, null, null,
                new Button[]
                {
                    btnNoIRefuse,
                    btnYesIAgree
                }
                , false);
        }

        protected override void DoBind()
        {
            base.DoBind();

            #region GetViews
            btnNoIRefuse = Activity.FindViewById<Button>(Resource.Id.btnNoIRefuse);
            btnYesIAgree = Activity.FindViewById<Button>(Resource.Id.btnYesIAgree);
            #endregion

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            foreach (var item in listeningViewModelProperties)
                ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(item));

            btnNoIRefuse.Click += BtnNoIRefuse_Click;
            btnYesIAgree.Click += BtnYesIAgree_Click;

            OverrideTheme();
        }

        /// <summary>
        /// The back action runs first and the NoIRefuse command second. The command runs only if
        /// CanExecute(null) returns true.
        /// </summary>
        private void BtnNoIRefuse_Click(object? sender, EventArgs e)
        {
            Activity.OnBackPressed();
            if (ViewModel.NoIRefuseCommand.CanExecute(null))
                ViewModel.NoIRefuseCommand.Execute(null);
        }

        /// <summary>
        /// Same order as the refuse button: the screen is closed, then YesIAgreeCommand runs when
        /// CanExecute(null) allows it.
        /// </summary>
        private void BtnYesIAgree_Click(object? sender, EventArgs e)
        {
            Activity.OnBackPressed();
            if (ViewModel.YesIAgreeCommand.CanExecute(null))
                ViewModel.YesIAgreeCommand.Execute(null);
        }

        protected override void DoUnbind()
        {
            base.DoUnbind();

            btnNoIRefuse.Click -= BtnNoIRefuse_Click;
            btnYesIAgree.Click -= BtnYesIAgree_Click;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            #region GetViews
            GCHelper.DisposeAndSetNull(ref btnNoIRefuse);
            GCHelper.DisposeAndSetNull(ref btnYesIAgree);
            #endregion
        }

        /// <summary>
        /// With an empty name list, the replay hands InvokeUpdate no names to dispatch.
        /// </summary>
        protected override void DoEnforceUpdate()
        {
            base.InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
        }

        protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
            }
        }
    }
}
