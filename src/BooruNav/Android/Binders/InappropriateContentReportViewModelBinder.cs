/*
 * Connects an inappropriate-content report screen to its view model: DoBind finds the thumbnail,
 * reason radios, free-text field and submit button, then keeps them in step with the view model.
 * The checked radio and the typed text both write into Reason. Submit runs SubmitReportCommand
 * only when it can execute, then closes the screen. DoUnbind detaches each handler DoBind attached
 * before disposing the views.
 */
using Android.Text;
using Android.Views;
using Android.Widget;
using BooruNav.Android.Views;
using BooruNav.ViewModels;
using DalbeNia.Emvvm.Binders;
using System.ComponentModel;
using BooruNav.Helpers;

namespace BooruNav.Android.Binders
{
	internal class InappropriateContentReportViewModelBinder  : SimpleViewModelBinder<InappropriateContentReportViewModel>
	{
		private static readonly string[] listeningViewModelProperties = { "ImageDataItem", "Reason" };
		private ThreadSafeImageView? ivThumbnail;
		private EditText? etOther;
		private RadioGroup? rgReason;
		private RadioButton? rbViolence;
		private RadioButton? rbDrugs;
		private RadioButton? rbExplicit;
		private RadioButton? rbOther;
		private Button? btnSubmitReport;

        private void OverrideTheme()
		{
            ThemeHelper.ApplyThemeTo(Activity, buttons: new[] { btnSubmitReport }); ;
        }

		protected override void DoBind()
		{
			//Get components ------------------------------------
			ivThumbnail = Activity!.FindViewById<ThreadSafeImageView>(Resource.Id.ivThumbnail);
			rgReason = Activity!.FindViewById<RadioGroup>(Resource.Id.rgReason);
			rbViolence = Activity!.FindViewById<RadioButton>(Resource.Id.rbViolence);
			rbDrugs = Activity!.FindViewById<RadioButton>(Resource.Id.rbDrugs);
			rbExplicit = Activity!.FindViewById<RadioButton>(Resource.Id.rbExplicit);
			rbOther = Activity!.FindViewById<RadioButton>(Resource.Id.rbOther);
			etOther = Activity!.FindViewById<EditText>(Resource.Id.etOther);
			btnSubmitReport = Activity!.FindViewById<Button>(Resource.Id.btnSubmitReport);

			//Attach Events ------------------------------------
			ViewModel!.PropertyChanged += ViewModel_PropertyChanged;
			// Replays each listed property once, so the thumbnail shows the current item before
			// any change event arrives.
			foreach (var property in listeningViewModelProperties)
			{
				ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(property));
			}
			//Initialize as "Other"
			rbOther!.Checked = true;
			// Attached only after rbOther is checked, so that first choice does not run the
			// handler and leaves Reason and the text field unchanged.
			rgReason!.CheckedChange += RgReason_CheckedChange;
			etOther!.TextChanged += EtOther_TextChanged;
			btnSubmitReport!.Click += BtnSubmitReport_Click; 
			//Init
			OverrideTheme();
		}

		private void RgReason_CheckedChange(object? sender, RadioGroup.CheckedChangeEventArgs e)
		{
			// Preset buttons send their visible label as Reason. Any other id, rbOther included,
			// clears Reason and empties etOther, so a free-text reason starts blank.
			switch (e.CheckedId)
			{
				case Resource.Id.rbViolence:
					ViewModel!.Reason = rbViolence!.Text!;
					break;
				case Resource.Id.rbDrugs:
					ViewModel!.Reason = rbDrugs!.Text!;
					break;
				case Resource.Id.rbExplicit:
					ViewModel!.Reason = rbExplicit!.Text!;
					break;
				default:
					ViewModel!.Reason = "";
					etOther!.Text = "";
					break;
			}
		}

		private void EtOther_TextChanged(object? sender, TextChangedEventArgs e)
		{
			// Writes the field's text into Reason whichever radio is checked, so typing after
			// picking a preset replaces that preset's label.
			ViewModel!.Reason = etOther!.Text!;
		}

		private void BtnSubmitReport_Click(object? sender, EventArgs e)
		{
            // If CanExecute fails, nothing is sent and the screen stays open with a prompt. On
            // success the command runs first, then the toast shows, then OnBackPressed leaves.
            if (ViewModel!.SubmitReportCommand.CanExecute(null))
            {
				ViewModel!.SubmitReportCommand.Execute(null);
                Toast.MakeText(Activity, "Report has been successfully submitted!", ToastLength.Short)!.Show();
				Activity!.OnBackPressed();
			}
			else
			{
                Toast.MakeText(Activity, "Please fill the reason for the report!", ToastLength.Short)!.Show();
            }
        }

        protected override void DoUnbind()
		{
			// Handlers come off before the views are disposed and nulled, so no event can reach a
			// handler that dereferences a null field.
			rgReason!.CheckedChange -= RgReason_CheckedChange;
			etOther!.TextChanged -= EtOther_TextChanged;
			btnSubmitReport!.Click -= BtnSubmitReport_Click;
            ViewModel!.PropertyChanged -= ViewModel_PropertyChanged;
            GCHelper.DisposeAndSetNull(ref ivThumbnail);
			GCHelper.DisposeAndSetNull(ref rgReason);
			GCHelper.DisposeAndSetNull(ref rbViolence);
			GCHelper.DisposeAndSetNull(ref rbDrugs);
			GCHelper.DisposeAndSetNull(ref rbExplicit);
			GCHelper.DisposeAndSetNull(ref rbOther);
			GCHelper.DisposeAndSetNull(ref etOther);
			GCHelper.DisposeAndSetNull(ref btnSubmitReport);
		}

		protected override void DoEnforceUpdate()
		{
			InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
		}


		private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(InappropriateContentReportViewModel.ImageDataItem):
					// The bitmap is replaced only when one exists. An item without a thumbnail
					// bitmap still leaves the view visible, showing whatever image it held before.
					// The view is hidden only when ImageDataItem is null.
					if(ViewModel!.ImageDataItem?.Thumbnail?.Bitmap != null)
					{
                        ivThumbnail!.SetImageBitmap(ViewModel!.ImageDataItem.Thumbnail.Bitmap);
                    }
					ivThumbnail!.Visibility = ViewModel!.ImageDataItem is null ? ViewStates.Gone : ViewStates.Visible;
					break;
			}
		}
    }
}
