/*
 * Binds the set-tags page's Android views to a SetTagsViewModel in both directions. DoBind looks
 * up the views, attaches a suggestions adapter and a tag-list adapter, subscribes to view and
 * view-model events, and replays three view-model properties so the views start in sync. The start
 * page can be entered as text or with a seek bar; a device setting picks which layout is shown,
 * and only that input writes back to StartFromPage. The text field shows the page one-based while
 * StartFromPage is stored zero-based, and the seek bar's progress is offset from MinPage. DoUnbind
 * detaches every handler before disposing the views they refer to.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using BooruNav.Android;
using BooruNav.Android.Adapters;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binders;

namespace BooruNav.Android.Binders
{
    /// <summary>
    /// Binder for the SetTags page 
    /// </summary>
    internal class SetTagsViewModelBinder : SimpleViewModelBinder<SetTagsViewModel> 
    {
        // Fields
        private static readonly string[] listeningViewModelProperties =
            new string[] { nameof(SetTagsViewModel.StartFromPage), nameof(SetTagsViewModel.EnterNewTag), nameof(SetTagsViewModel.ThereAreTagsSet) };
        /// <summary>
        /// Container for the text-box page input; its visibility is the opposite of the seek-bar
        /// container's, following UsePagingSlider.
        /// </summary>
        private RelativeLayout rlStartFromPageTextInput;
        private RelativeLayout rlStartFromPageSeekBar;
        private ImageView ivChangeToTextInput;
        private ImageView ivChangeToSeekBar;
        /// <summary>
        /// Reset button inside the text layout; btnZeroPage is its twin in the slider layout, and
        /// both share one click handler.
        /// </summary>
        private Button btnZeroPageTextInput;
        private EditText etStartFromPage;
        private SeekBar sbStartFromPage;
        /// <summary>
        /// Shows the selected page one-based next to the slider, since the seek bar itself shows no
        /// number.
        /// </summary>
        private TextView tvStartFromPageValue;
        private AutoCompleteTextView actvEnterNewTag;
        private Button btnZeroPage;
        private Button btnAdd;
        /// <summary>
        /// Internal rather than private, and handed this binder in BindTo, so the adapter and
        /// binder can reach each other.
        /// </summary>
        internal TagSuggestionsAdapter TagSuggestionsAdapter;
        private TextView tvNoTags;
        private ListView lvCurrentlyUsingTags;
        private Button btnRemoveAll;
        private SetTagsListAdapter setTagsListAdapter;


        /// <summary>
        /// OverrideTheme sets selected element theme to overide general theme and app theme
        /// </summary>
        private void OverrideTheme()
        {
            // Must run after DoBind has fetched the views, because the controls passed here are
            // read from the fields at call time.
            ThemeHelper.ApplyThemeTo(Activity, new int[]{
                Resource.Id.imageView248, Resource.Id.imageView227, Resource.Id.ivSetTagsSetStartFromPageChangeToSlider, Resource.Id.ivSetTagsSetStartFromPageChangeToText,
            }, seekBars: new SeekBar[]{
                sbStartFromPage
            }, editTexts: new EditText[]{
                etStartFromPage, actvEnterNewTag,
            }, buttons: new Button[]{
                btnAdd, btnRemoveAll, btnZeroPage, btnZeroPageTextInput,
            });
        }


        /// <summary>
        /// Apply the binding
        /// Overrides the DoBind function from the SimpleViewModelBinder
        /// </summary>
        protected override void DoBind()
        {
            // Fetch the UI elements to bind
            rlStartFromPageTextInput = Activity.FindViewById<RelativeLayout>(Resource.Id.rlSetTagsSetStartFromPageViaText);
            rlStartFromPageSeekBar = Activity.FindViewById<RelativeLayout>(Resource.Id.rlSetTagsSetStartFromPageViaSlider);
            ivChangeToTextInput = Activity.FindViewById<ImageView>(Resource.Id.ivSetTagsSetStartFromPageChangeToText);
            ivChangeToSeekBar = Activity.FindViewById<ImageView>(Resource.Id.ivSetTagsSetStartFromPageChangeToSlider);
            actvEnterNewTag = Activity.FindViewById<AutoCompleteTextView>(Resource.Id.actvAddTagsAddNewTag);
            etStartFromPage = Activity.FindViewById<EditText>(Resource.Id.etSetTagsSetStartFromPage);
            sbStartFromPage = Activity.FindViewById<SeekBar>(Resource.Id.sbSetTagsSetStartFromPage);
            tvStartFromPageValue = Activity.FindViewById<TextView>(Resource.Id.tvSetTagsSetStartFromPageSliderShowValue);
            btnZeroPageTextInput = Activity.FindViewById<Button>(Resource.Id.btnSetTagsSetZeroPageTextInput);
            btnZeroPage = Activity.FindViewById<Button>(Resource.Id.btnSetTagsSetZeroPage);
            btnAdd = Activity.FindViewById<Button>(Resource.Id.btnAddTagsAdd);
            tvNoTags = Activity.FindViewById<TextView>(Resource.Id.tvSetTagsNoTags);
            lvCurrentlyUsingTags = Activity.FindViewById<ListView>(Resource.Id.lvSetTagsCurrentlyUsingTags);
            btnRemoveAll = Activity.FindViewById<Button>(Resource.Id.btnSetTagsRemoveAllTags);
            // The adapter is bound to ViewModel.TagSuggestions before being attached, so the
            // dropdown has its data source when the field first asks for it.
            TagSuggestionsAdapter = new TagSuggestionsAdapter(Context); 
            TagSuggestionsAdapter.BindTo(Activity, Context, ViewModel, this, ViewModel.TagSuggestions);
            // A threshold of 1 lets suggestions appear after a single typed character.
            actvEnterNewTag.Threshold = 1; 
            actvEnterNewTag.Adapter = TagSuggestionsAdapter;
            setTagsListAdapter = new SetTagsListAdapter();
            // Bound to ViewModel.ViewingTags, which is the list shown under the tag field.
            setTagsListAdapter.Bind(Activity, Context, lvCurrentlyUsingTags, ViewModel.ViewingTags, ViewModel);
            lvCurrentlyUsingTags.Adapter = setTagsListAdapter;

            // Set initial view, force them to update
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Each listened property name is fed to the handler as if it had just changed, so the
            // views show the model's current values before any user input.
            foreach (var x in listeningViewModelProperties) 
                ViewModel_PropertyChanged(ViewModel, 
                                          new System.ComponentModel.PropertyChangedEventArgs(x));

            // Disable the done button on the keyboards
            etStartFromPage.ImeOptions = ImeAction.Next | ImeAction.NoExtractUi;
            // Progress 0 maps to MinPage; with MinPage 0 and MaxPage 50 the bar runs 0 to 50, and
            // progress 7 gives StartFromPage 7, shown as page 8.
            sbStartFromPage.Max = ViewModel.MaxPage - ViewModel.MinPage;
            actvEnterNewTag.ImeOptions = ImeAction.Next | ImeAction.NoExtractUi;
            UI.SetListViewHeightBasedOnItems(lvCurrentlyUsingTags, null);
            

            // Critical events
            etStartFromPage.EditorAction += EtStartFromPage_EditorAction;
            // TextChanged and ProgressChanged both write StartFromPage, but each returns early
            // unless its own input mode is active, so only one source is live at a time.
            etStartFromPage.TextChanged += EtStartFromPage_TextChanged;
            sbStartFromPage.ProgressChanged += SbStartFromPage_ProgressChanged; 
            ivChangeToTextInput.Click += IvChangeToTextInput_Click;
            ivChangeToSeekBar.Click += IvChangeToSeekBar_Click;
            actvEnterNewTag.EditorAction += ActvEnterNewTag_EditorAction;
            actvEnterNewTag.TextChanged += ActvEnterNewTag_TextChanged;
            actvEnterNewTag.FocusChange += ActvEnterNewTag_FocusChange;
            actvEnterNewTag.ItemClick += ActvEnterNewTag_ItemClick;
            // Both reset buttons share one handler because they do the same thing in the two
            // layouts.
            btnZeroPageTextInput.Click += BtnZeroPage_Click;
            btnZeroPage.Click += BtnZeroPage_Click;
            btnAdd.Click += BtnAdd_Click;
            btnRemoveAll.Click += BtnRemoveAll_Click;
            
            // Passing null event args applies the stored input mode without flipping it.
            ToggleSetStartPageInputMode(null, null);
            // Called last so every themed control has already been looked up.
            OverrideTheme();
        }


        /// <summary>
        /// Toggle between text box input and seek bar input for the start from page
        /// </summary>
        private void ToggleSetStartPageInputMode(object sender, EventArgs e)
        {
            // Null args mean an initial call, so the setting is flipped only on a real click, and
            // only when SettingsSet and DeviceSettings both exist.
            if (e != null)
                if (State.SettingsSet?.DeviceSettings?.UsePagingSlider != null)
                    State.SettingsSet.DeviceSettings.UsePagingSlider = !State.SettingsSet.DeviceSettings.UsePagingSlider;

            // The two layouts always get opposite visibility; each is assigned only when it
            // differs from the wanted state.
            bool slider = State.SettingsSet.DeviceSettings.UsePagingSlider;
            if (rlStartFromPageTextInput.Visibility != (!slider ? ViewStates.Visible : ViewStates.Gone))
                rlStartFromPageTextInput.Visibility = !slider ? ViewStates.Visible : ViewStates.Gone;
            if (rlStartFromPageSeekBar.Visibility != (slider ? ViewStates.Visible : ViewStates.Gone))
                rlStartFromPageSeekBar.Visibility = slider ? ViewStates.Visible : ViewStates.Gone;
        }
        /// <summary>
        /// Both icons toggle the same setting, so either one swaps the layout shown.
        /// </summary>
        private void IvChangeToTextInput_Click(object sender, EventArgs e) => ToggleSetStartPageInputMode(sender, e);
        private void IvChangeToSeekBar_Click(object sender, EventArgs e) => ToggleSetStartPageInputMode(sender, e);


        /// <summary>
        /// Stop applying the binding
        /// Overrides the DoUnbind function from the SimpleViewModelBinder
        /// </summary>
        protected override void DoUnbind()
        {
            base.DoUnbind();

            // Stop listening to events
            etStartFromPage.EditorAction -= EtStartFromPage_EditorAction;
            // Handlers are removed before the views are disposed, so no event can reach a field
            // that is about to be nulled.
            etStartFromPage.TextChanged -= EtStartFromPage_TextChanged;
            sbStartFromPage.ProgressChanged -= SbStartFromPage_ProgressChanged;
            ivChangeToTextInput.Click -= IvChangeToTextInput_Click;
            ivChangeToSeekBar.Click -= IvChangeToSeekBar_Click;
            actvEnterNewTag.EditorAction -= ActvEnterNewTag_EditorAction;
            actvEnterNewTag.TextChanged -= ActvEnterNewTag_TextChanged;
            actvEnterNewTag.FocusChange -= ActvEnterNewTag_FocusChange;
            actvEnterNewTag.ItemClick -= ActvEnterNewTag_ItemClick;
            btnZeroPageTextInput.Click -= BtnZeroPage_Click;
            btnZeroPage.Click -= BtnZeroPage_Click;
            btnAdd.Click -= BtnAdd_Click;
            btnRemoveAll.Click -= BtnRemoveAll_Click;
            // Detached so later model changes do not try to update views that are disposed just
            // below.
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;

            // Dispose elements
            GCHelper.DisposeAndSetNull(ref rlStartFromPageTextInput);
            // Each view and adapter is disposed and its field set to null; the binder must be
            // bound again before any handler can run.
            GCHelper.DisposeAndSetNull(ref rlStartFromPageSeekBar);
            GCHelper.DisposeAndSetNull(ref ivChangeToTextInput);
            GCHelper.DisposeAndSetNull(ref ivChangeToSeekBar);
            GCHelper.DisposeAndSetNull(ref actvEnterNewTag);
            GCHelper.DisposeAndSetNull(ref etStartFromPage);
            GCHelper.DisposeAndSetNull(ref sbStartFromPage);
            GCHelper.DisposeAndSetNull(ref tvStartFromPageValue);
            GCHelper.DisposeAndSetNull(ref btnZeroPageTextInput);
            GCHelper.DisposeAndSetNull(ref btnZeroPage);
            GCHelper.DisposeAndSetNull(ref btnAdd);
            GCHelper.DisposeAndSetNull(ref tvNoTags);
            GCHelper.DisposeAndSetNull(ref lvCurrentlyUsingTags);
            GCHelper.DisposeAndSetNull(ref btnRemoveAll);
            GCHelper.DisposeAndSetNull(ref TagSuggestionsAdapter);
            GCHelper.DisposeAndSetNull(ref setTagsListAdapter);
        }


        /// <summary>
        /// Enforces an update sequence for the view
        /// </summary>
        protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();
            // Same replay as in DoBind, so a forced update resyncs the tag visibility, the page
            // inputs and the tag field.
            InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
        }


        /// <summary>
        /// Set the start page from the seek bar
        /// </summary>
        private void SbStartFromPage_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            // Ignored in text mode, so slider movement set by code while the text field is active
            // does not write back.
            if (!State.SettingsSet.DeviceSettings.UsePagingSlider)
                return;
            // Written only when it differs, so progress set from the model (already equal) does
            // not raise another StartFromPage change.
            if (ViewModel.StartFromPage != ViewModel.MinPage + sbStartFromPage.Progress)
                ViewModel.StartFromPage = ViewModel.MinPage + sbStartFromPage.Progress;
        }


        /// <summary>
        /// Set the start page from the text box
        /// </summary>
        private void EtStartFromPage_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignored in slider mode, since the text field is then hidden and updated only from
            // the model.
            if (State.SettingsSet.DeviceSettings.UsePagingSlider)
                return;
            try
            {
                // The field is one-based, so typing "12" stores 11.
                ViewModel.StartFromPage = int.Parse(etStartFromPage.Text) - 1;
            }
            catch (OverflowException)
            {
                // A number too large for int, such as "99999999999", resets the start page to 0.
                ViewModel.StartFromPage = 0;
            }
            catch (Exception)
            {
                // supress
            }
        }


        /// <summary>
        /// Move to next field when pressing next
        /// </summary>
        private void EtStartFromPage_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // The keyboard's Next key on the page field moves focus on to the tag field.
            if (e.ActionId == ImeAction.Next)
                actvEnterNewTag.RequestFocus();
        }


        /// <summary>
        /// Add new tag to tags set
        /// </summary>
        private void ActvEnterNewTag_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // Next on the tag field acts like tapping Add, so a tag can be entered without leaving
            // the keyboard.
            if (e.ActionId == ImeAction.Next)
                btnAdd.CallOnClick();
        }


        /// <summary>
        /// Update the view model text
        /// </summary>
        private void ActvEnterNewTag_TextChanged(object sender, TextChangedEventArgs e) 
            => ViewModel.EnterNewTag = actvEnterNewTag.Text;


        /// <summary>
        /// Show the suggestions when the field gets focus
        /// </summary>
        private void ActvEnterNewTag_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            // Opening the dropdown on focus shows suggestions even before anything is typed.
            if (e.HasFocus)
                actvEnterNewTag.ShowDropDown();
        }


        /// <summary>
        /// Take item and press add button of it
        /// </summary>
        private void ActvEnterNewTag_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // A position outside the suggestion list yields the default value instead of throwing.
            TagReference tag = ViewModel.TagSuggestions.ElementAtOrDefault(e.Position);
            // The current text is copied to EnterNewTag before the command runs, and the chosen
            // suggestion is passed as the command parameter.
            ViewModel.EnterNewTag = actvEnterNewTag.Text;
            if (ViewModel.AddTagCommand.CanExecute(tag)) ViewModel.AddTagCommand.Execute(tag);
        }


        /// <summary>
        /// Reset the start page
        /// </summary>
        private void BtnZeroPage_Click(object sender, EventArgs e)
        {
            // The command decides whether a reset is allowed; the button does nothing when
            // CanExecute is false.
            if (ViewModel.ZeroPageCommand.CanExecute(null)) ViewModel.ZeroPageCommand.Execute(null);
        }


        /// <summary>
        /// Add the entered tag
        /// </summary>
        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // Copied first so the command, which gets a null parameter, works from the text
            // currently in the field.
            ViewModel.EnterNewTag = actvEnterNewTag.Text;
            if (ViewModel.AddTagCommand.CanExecute(null)) ViewModel.AddTagCommand.Execute(null);
        }


        /// <summary>
        /// Remove all set tags
        /// </summary>
        private void BtnRemoveAll_Click(object sender, EventArgs e)
        {
            if (ViewModel.RemoveAllTagsCommand.CanExecute(null)) ViewModel.RemoveAllTagsCommand.Execute(null);
        }


        /// <summary>
        /// Updates controls according to model change
        /// Needs to be wrapped in <see cref="SimpleViewModelBinder.InvokeUpdate"/>
        /// </summary>
        protected override void DoViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ViewModel.ThereAreTagsSet):
                    // The no-tags label is visible exactly when the list and the remove-all button
                    // are hidden.
                    tvNoTags.Visibility = ViewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
                    lvCurrentlyUsingTags.Visibility = !ViewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
                    btnRemoveAll.Visibility = !ViewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
                    break;

                // Update view for start from page
                case nameof(ViewModel.StartFromPage):
                    // Max is rechecked on every StartFromPage update, so a changed page range
                    // reaches the seek bar before progress is set against it.
                    if (sbStartFromPage.Max != ViewModel.MaxPage - ViewModel.MinPage)
                    {
                        sbStartFromPage.Enabled = false; // Otherwise issue with re-setting progress
                        sbStartFromPage.Max = ViewModel.MaxPage - ViewModel.MinPage;
                        sbStartFromPage.Enabled = true;
                    }
                    // When the user typed "12", StartFromPage is 11 and the rebuilt "12" matches,
                    // so the field is left alone; "012" also gives 11 but is rewritten to "12".
                    if (etStartFromPage.Text != (ViewModel.StartFromPage + 1).ToString())
                        etStartFromPage.Text = (ViewModel.StartFromPage + 1).ToString(); // Text first to update the progress
                    // Progress is the offset from MinPage: with MinPage 0 and StartFromPage 11 it
                    // becomes 11.
                    if (sbStartFromPage.Progress != ViewModel.StartFromPage - ViewModel.MinPage)
                        sbStartFromPage.Progress = ViewModel.StartFromPage - ViewModel.MinPage;
                    // The slider label always shows the one-based page.
                    tvStartFromPageValue.SetText((ViewModel.StartFromPage + 1).ToString(), TextView.BufferType.Normal);
                    break;

                // Update view for entered tag
                case nameof(ViewModel.EnterNewTag):
                    // Typed text already reaches the model through TextChanged, so a non-empty
                    // value is never echoed back into the field.
                    if (actvEnterNewTag.Text != ViewModel.EnterNewTag)
                        if(string.Empty.Equals(ViewModel.EnterNewTag)) // Only clearing is pushed back to the field
                            actvEnterNewTag.Text = ViewModel.EnterNewTag;
                    break;
                
                // Do nothing
                default:
                    // Other property changes need no view update on this page.
                    break;
            }
        }
    }
}
