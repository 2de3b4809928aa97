/*
 * Lets the user report an image post as inappropriate and sends that report to the app's API.
 * Activate must be called first: it stores the navigation context, takes the selected item and
 * device id, and builds the submit command. The command stays disabled until Reason has
 * non-whitespace text. When run, it posts the post id, device id, reason and the item serialized
 * to JSON, then writes the response stream to a file once the request succeeds.
 */
using BooruNav.Helpers;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using BooruNav.Models;
using DalbeNia.Booru.Models;
using DalbeNia.Common.Enums;
using DalbeNia.Emvvm.Base;
using DalbeNia.Common.Models.AppInfo;
using Newtonsoft.Json;
using static DalbeNia.Common.Services.Web;
using DalbeNia.Common.Services;
using DalbeNia.Booru.Models.ApiServices;

namespace BooruNav.ViewModels;

public class InappropriateContentReportViewModel : ObservableViewModel
{
    /// <summary>
    /// Only assigned in the internal Activate, so it holds null until then despite the
    /// null-forgiving initializer.
    /// </summary>
    private NavigationContext _navigationContext = null!;
    private ImageDataItem? imageDataItem;
    private string? reason;
    private string? deviceId;
    private bool awaitingForOtherReasonInput;


    /// <summary>
    /// Serialized under the short key "si".
    /// </summary>
    [JsonProperty("si")]
    internal int SelectedIndex
    {
        get;
        set;
    }

    public InappropriateContentReportViewModel()
        : base()
    {
        Kind = "icr";
    }
    /// <summary>
    /// Releases the submit command and the navigation context and drops the item before the base
    /// cleanup; the IsDisposed check makes repeated calls do nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        imageDataItem = null!;
        GCHelper.DisposeAndSetNull(ref submitReportCommand);
        GCHelper.DisposeAndSetNull(ref _navigationContext);
        base.Dispose(disposing);
    }
    ~InappropriateContentReportViewModel()
    {
        Dispose(false);
    }

    /// <summary>
    /// Rejects the base entry point so callers must use the overload that supplies a navigation
    /// context and device id.
    /// </summary>
    public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null!)
    {
        throw new NotSupportedException("This view model does not accept parameterless navigation.");
    }
    internal bool Activate<T>(NavigationContext navigationContext, string deviceId, Func<T, bool> onSuccess, Action? onFailure = null)
        where T : ObservableViewModel
    {
        _navigationContext = navigationContext;
        // While SelectedIndex is not negative, it becomes the selected item's position in
        // ContextItems, or 0 when ContextItems is null. A negative value is reset to 0. For
        // example, with a fresh instance (0) and the selected item third in the list, the result
        // is 2.
        SelectedIndex = SelectedIndex >= 0 ? navigationContext.ContextItems?.IndexOf(navigationContext.SelectedItem!) ?? 0 : 0;
        ImageDataItem = navigationContext.SelectedItem;
        Reason = null;
        DeviceId = deviceId;
        // A new command is built on every activation and bound to this instance, so it reads the
        // Reason and DeviceId set just above.
        submitReportCommand = new SubmitReportCommandDefinition(this);
        return base.Activate(onSuccess, onFailure);
    }

    public ImageDataItem? ImageDataItem 
    {
        get => imageDataItem; 
        set
        {
            // PostId is derived from the item, so it gets its own change notice whenever the item
            // really changes.
            if (SetProperty(ref imageDataItem, value))
                OnPropertyChanged(nameof(PostId));
        }
    }
    public string? Reason { get => reason; set => SetProperty(ref reason, value); }
    public string? DeviceId { get => deviceId; set => SetProperty(ref deviceId, value); }
    public bool AwaitingForOtherReasonInput { get => awaitingForOtherReasonInput; set => SetProperty(ref awaitingForOtherReasonInput, value); }
    /// <summary>
    /// Gives 0 when no item is set.
    /// </summary>
    public long PostId => ImageDataItem?.PostId ?? 0;

    #region SubmitReportCommand
    private SubmitReportCommandDefinition submitReportCommand;
    public ICommand SubmitReportCommand => submitReportCommand;
    private class SubmitReportCommandDefinition : Command<InappropriateContentReportViewModel>
    {
        public SubmitReportCommandDefinition(InappropriateContentReportViewModel forViewModel)
            : base(forViewModel)
        {

        }
        /// <summary>
        /// An empty or whitespace-only Reason keeps the command disabled. Otherwise the base class
        /// decides.
        /// </summary>
        protected override bool CanExecute()
        {
            if (string.IsNullOrWhiteSpace(ViewModel.Reason))
                return false;
            return base.CanExecute();
        }
        protected override void Execute()
        {
            var applicationMetadata = State.AppInfo;
            // ImageDataItem is dereferenced without a check, so it relies on Activate having set a
            // selected item. The whole item goes along as JSON next to the separate fields.
            Task<DisposableResponseStream> task = PostItemToUrl(new Uri($"{applicationMetadata.ApiUrl}/booru-nav/inappropriate-content-report"),
                new InappropriateContentReport()
                {
                    PostId = ViewModel.ImageDataItem!.PostId,
                    DeviceId = ViewModel.DeviceId,
                    Reason = ViewModel.Reason,
                    Json = JsonConvert.SerializeObject(ViewModel.ImageDataItem)
                }, true);

            // Execute returns without waiting. The continuation acts only when the request
            // completed successfully, and a faulted or cancelled request leads to nothing further.
            task.ContinueWith(
                async (previousTask) =>
                {
                    if (previousTask.IsCompletedSuccessfully)
                    {
                        // The using block disposes the response whether or not the file write
                        // succeeds.
                        using (var result = previousTask.Result)
                        {
                            await FileManager.CreateFileAsyncSafe(AppFolder.TagCache, "TagCache/", result.Stream);
                        }
                    }
                });
        }
    }

    #endregion
}
