/*
 * Presents a booru gallery's items as a thumbnail grid, either flat or split into date groups, and
 * tracks which thumbnails are in view so the navigation engine's interest manager knows which
 * bitmaps to enable. Activate binds to a NavigationContext and subscribes to engine, application,
 * API, purchase and download events, and Deactivate undoes each subscription. Every Add or Reset
 * on Items rebuilds the date groups when grouping, then runs UpdateScrollViewer. That command
 * computes the visible range with GetVisibleItemsRange, caches it for HasInterestIn, and sets each
 * visible item's checkerboard and margin flags. Selection changes are queued and applied when
 * SelectedItems is read, and the paginator and status texts are derived from the first displayed
 * index and the engine's state.
 */
using BooruNav.Helpers;
using BooruNav.Interfaces;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Windows.Input;

namespace BooruNav.ViewModels
{
	internal class GalleryViewModel : ObservableViewModel
	{
		private NavigationContext _navigationContext;
		private bool _isGrouping;
		private bool _useFavoritesFormat;

		internal NavigationContext NavigationContext => _navigationContext;
		/// <summary>
		/// Both derived properties dereference _navigationContext, so they throw before Activate
		/// has set it and after Dispose has cleared it.
		/// </summary>
		private NavigationEngine _navigationEngine => _navigationContext.Engine;
		private BooruProfile _booruProfile => _navigationContext.BooruProfile;

		internal ObservableCollection<ImageDataItem> Items => _navigationContext.ContextItems;

		internal bool IsFavorites => _useFavoritesFormat;
		internal bool IsGrouping => _isGrouping;

		/// <summary>
		/// Decides whether a position in UngroupedItems is a group header, where each group's
		/// header sits at FromPosition - 1 and its items run from FromPosition up to ToPosition.
		/// Groups are walked in order: the first group whose header, range or start lies at or past
		/// the index settles the answer. For example, with groups at 1..4 and 5..7, index 4 fails
		/// every test of the first group and matches the second group's header. Past the last
		/// group, the element's type decides.
		/// </summary>
		internal bool CheckIfIsHeader(int index)
		{
			if (index == 0) return true;

			foreach (var x in GroupedItemsSource)
			{
				if (index == x.FromPosition - 1) return true;
				if (index >= x.FromPosition && index < x.ToPosition) return false;
				if (index < x.FromPosition) return false;
			}

			return UngroupedItems[index] is ImageDataItemGroup;
		}

		/// <summary>
		/// Maps flat item indices to UngroupedItems indices by adding one for each group header at
		/// or before the running value. Because the value grows as it goes, later groups are
		/// compared against the shifted index. For example, with groups starting at 1 and 5, index
		/// 2 becomes 3 and stops there, since 3 &lt; 5.
		/// </summary>
		internal (int, int) GetUngroupedRange(int originalFirst, int originalLast)
		{
			foreach (var x in GroupedItemsSource)
			{
				if (originalFirst < x.FromPosition) break;
				originalFirst++;
			}

			foreach (var x in GroupedItemsSource)
			{
				if (originalLast < x.FromPosition) break;
				originalLast++;
			}

			return (originalFirst, originalLast);
		}

		/// <summary>
		/// Kept sorted by ascending Order by the insertion code in Items_CollectionChanged, and
		/// locked whenever it is read or changed.
		/// </summary>
		private List<ImageDataItemGroup> GroupedItemsSource = new List<ImageDataItemGroup>();
		/// <summary>
		/// Flat list of headers and items for the grouped view; headers are placed here directly,
		/// and each group is also given this list when it is built.
		/// </summary>
		internal ObservableCollection<object> UngroupedItems = new ObservableCollection<object>();
		private List<ImageDataItem> selectedItems = new List<ImageDataItem>();
		/// <summary>
		/// Pending selection toggles, at most one per item, applied to selectedItems by
		/// ToggleSelection.
		/// </summary>
		private Dictionary<ImageDataItem, System.Collections.Specialized.NotifyCollectionChangedAction> currentSelectionOperations = new Dictionary<ImageDataItem, System.Collections.Specialized.NotifyCollectionChangedAction>();
		public GalleryViewModel(): base()
		{
			Kind = "";
		}

		/// <summary>
		/// Returns (order, label) for an item's date. Order sorts and identifies groups, and label
		/// is the header text. Both dates are cut to whole days, so timeSpan is a count of calendar
		/// days. Without the favorites format, anything under 7 days is (0, "Recently"). With it:
		/// today is 1, yesterday is 2, and 2 to 6 days ago is 3 + days plus the weekday name, so 3
		/// days ago gives (6, weekday). Older items use 11 to 16+ according to week, month and
		/// year. Groups match on order alone, so two months that both map to 14 share one group
		/// under the first label. Dates 20 or more years old fall back to order 0.
		/// </summary>
		private (int, string) GetGroupKeyFor(ImageDataItem idi)
		{
			var imageDate = idi.Date.ToLocalTime(); // Emitted date is presented as Zero offset (UTC)
			var timeSpan = DateTime.Now.Date - imageDate.Date;

			bool useFavoritesFormat = _useFavoritesFormat;
			if (useFavoritesFormat)
			{
				if (timeSpan < TimeSpan.FromDays(1))
				{
					if (imageDate.Day == DateTime.Now.Day)
						return (1, "Today");
					else
						return (2, "Yesterday");
				}

				if (timeSpan < TimeSpan.FromDays(2))
				{
					if (imageDate.AddDays(1).Day == DateTime.Now.Day)
						return (2, "Yesterday");
					else
						return (3 + timeSpan.Days, imageDate.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture));
				}

				if (timeSpan < TimeSpan.FromDays(7)) return (3 + timeSpan.Days, imageDate.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture));
			}

			if (!useFavoritesFormat && timeSpan < TimeSpan.FromDays(7)) return (0, "Recently");

			if (timeSpan < TimeSpan.FromDays(14))
			{
				// Subtracting the days already elapsed in the current week tests whether the image
				// falls in the previous calendar week. For example, on a Wednesday (3), 9 days ago
				// gives 6, which is "Last week", while 10 days ago gives 7, which is "This month".
				if (timeSpan - TimeSpan.FromDays((int)DateTime.Now.DayOfWeek) < TimeSpan.FromDays(7)) return (11, "Last week");
				else return (12, "This month");
			}

			if (timeSpan < TimeSpan.FromDays(31))
			{
				if (imageDate.Month == DateTime.Now.Month) return (12, "This month");
				else return (13, imageDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
			}

			if (timeSpan < TimeSpan.FromDays(62))
			{
				if (imageDate.AddMonths(1).Month == DateTime.Now.Month) return (13, imageDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
				else return (14, imageDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
			}

			// Between 62 and 366 days, items from the current year share order 14. Earlier years
			// get 15 plus the year difference, so last year is 16, and the branch below also gives
			// 16 for last year.
			if (timeSpan < TimeSpan.FromDays(366))
			{
				if (imageDate.Year == DateTime.Now.Year) return (14, imageDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
				else return (15 + (DateTime.Now.Year - imageDate.Year), imageDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
			}

			if (timeSpan < TimeSpan.FromDays(366 * 20))
			{
				if (imageDate.AddYears(1).Year == DateTime.Now.Year) return (15 + (DateTime.Now.Year - imageDate.Year), imageDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
				else return (16 + (DateTime.Now.Year - imageDate.Year), imageDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
			}

			return (0, "Recently");
		}

		internal UserInfoResponse UserInfo => State.ApiService.UserInfo;

		/// <summary>
		/// Clears and drops the collections, the command and the navigation context. After this,
		/// any member that reaches _navigationContext fails.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed) return;

			GCHelper.ClearAndSetNull(ref selectedItems);
			currentSelectionOperations = null;
			GCHelper.ClearAndSetNull(ref GroupedItemsSource);
			GCHelper.ClearAndSetNull(ref UngroupedItems);
			GCHelper.DisposeAndSetNull(ref updateScrollViewer);
			GCHelper.DisposeAndSetNull(ref _navigationContext);
			base.Dispose(disposing);
		}

		~GalleryViewModel()
		{
			Dispose(false);
		}

		/// <summary>
		/// Replays the mode and status handlers with synthetic events, so the action visibility
		/// flags and the working indicator match the current state before the page shows.
		/// </summary>
		public override void OnNavigatedTo()
		{
			ApplicationEngine_PropertyChanged(State.ApplicationEngine, new PropertyChangedEventArgs("ApplicationMode"));
			NavigationEngine_PropertyChanged(_navigationEngine, new PropertyChangedEventArgs("Status"));
			base.OnNavigatedTo();

			// Points the shared settings view model at the current settings set when it holds a
			// different one.
			if (State.SettingsViewModel != null && State.SettingsViewModel.SettingsSet != State.SettingsSet)
			{
				State.SettingsViewModel.SettingsSet = State.SettingsSet;
			}

			Title = _booruProfile?.Name ?? "Booru Nav";

			OnPropertyChanged(nameof(HasStatusMessage));
			OnPropertyChanged(nameof(StatusMessage));
			OnPropertyChanged(nameof(ShowPaginator));
			OnPropertyChanged(nameof(PaginatorOffset));
		}

		/// <summary>
		/// This gallery needs a NavigationContext, so only the overload below can activate it.
		/// </summary>
		public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
		{
			throw new NotSupportedException("This view model does not accept parameterless navigation.");
		}

		/// <summary>
		/// The order here matters. _navigationContext must be set before _navigationEngine is read,
		/// and the command's constructor registers its interest test with that engine's
		/// InterestManager. Items already present when activation happens are replayed as a Reset,
		/// unless lazy initialization applies, so groups and the visible range are built at once.
		/// </summary>
		internal virtual bool Activate<T>(NavigationContext navigationContext, bool isGrouping, bool useFavoritesFormat, Func<T, bool> onSuccess, Action onFailure = null) where T: ObservableViewModel
		{
			_isGrouping = isGrouping;
			_useFavoritesFormat = useFavoritesFormat;

			_navigationContext = navigationContext;
			_navigationEngine.NotifyAsReferenced();

			updateScrollViewer = new UpdateScrollViewerCommand(this);

			State.IAPManager.PropertyChanged += IAPManager_PropertyChanged;

			State.ApplicationEngine.PropertyChanged += ApplicationEngine_PropertyChanged;
			State.ApiService.PropertyChanged += ApiService_PropertyChanged;

			_navigationEngine.PropertyChanged += NavigationEngine_PropertyChanged;

			DownloadManager.DownloadsSummary.PropertyChanged += DownloadsSummary_PropertyChanged;

			Items.CollectionChanged += Items_CollectionChanged;

			if (Items.Count > 0 && !IsLazyInitialization)
			{
				Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
			}

			return base.Activate(onSuccess, onFailure);
		}



		/// <summary>
		/// Mirrors Activate by removing the interest test and every handler it added. It relies on
		/// Activate having run, since it dereferences updateScrollViewer and the engine.
		/// </summary>
		public override void Deactivate()
		{
			_navigationEngine.InterestManager.RemoveInterestTest(updateScrollViewer.HasInterestIn);
			_navigationEngine.NotifyAsDereferenced();
			State.ApiService!.PropertyChanged -= ApiService_PropertyChanged;

			Items.CollectionChanged -= Items_CollectionChanged;

			State.IAPManager.PropertyChanged -= IAPManager_PropertyChanged;

			State.ApplicationEngine.PropertyChanged -= ApplicationEngine_PropertyChanged;
			_navigationEngine.PropertyChanged -= NavigationEngine_PropertyChanged;
			DownloadManager.DownloadsSummary.PropertyChanged -= DownloadsSummary_PropertyChanged;

			base.Deactivate();
		}

		#region Actions
		private bool actionStandardModeIsVisible = false;
		public bool ActionStandardModeIsVisible
		{
			get => actionStandardModeIsVisible;
			set => SetProperty(ref actionStandardModeIsVisible, value);
		}

		private bool actionBatchDownloadModeIsVisible = false;
		public bool ActionBatchDownloadModeIsVisible
		{
			get => actionBatchDownloadModeIsVisible;
			set => SetProperty(ref actionBatchDownloadModeIsVisible, value);
		}

		private bool actionSlideshowModeIsVisible = false;

		private bool actionSetTagsIsVisible = false;
		public bool ActionSetTagsIsVisible
		{
			get => actionSetTagsIsVisible;
			set => SetProperty(ref actionSetTagsIsVisible, value);
		}

		private bool actionSettingsIsVisible = false;
		public bool ActionSettingsIsVisible
		{
			get => actionSettingsIsVisible;
			set => SetProperty(ref actionSettingsIsVisible, value);
		}

		private bool actionDownloadAllHighlightedIsVisible = false;
		public bool ActionDownloadAllHighlightedIsVisible
		{
			get => actionDownloadAllHighlightedIsVisible;
			set => SetProperty(ref actionDownloadAllHighlightedIsVisible, value);
		}

		private bool actionCheckActiveDownloadsIsVisible = false;
		public bool ActionCheckActiveDownloadsIsVisible
		{
			get => actionCheckActiveDownloadsIsVisible;
			set => SetProperty(ref actionCheckActiveDownloadsIsVisible, value);
		}

		private bool actionSlideshowSelectedIsVisible = false;
		public bool ActionSlideshowSelectedIsVisible
		{
			get => actionSlideshowSelectedIsVisible;
			set => SetProperty(ref actionSlideshowSelectedIsVisible, value);
		}

		private bool actionSlideshowRandomIsVisible = false;
		public bool ActionSlideshowRandomIsVisible 
		{ 
			get => actionSlideshowRandomIsVisible;
			set => SetProperty(ref actionSlideshowRandomIsVisible, value);
		}

		private bool actionCancelIsVisible = false;
		public bool ActionCancelIsVisible
		{
			get => actionCancelIsVisible;
			set => SetProperty(ref actionCancelIsVisible, value);
		}

		private bool actionRetryIsVisible = false;

		private bool backgroundWorkingIsVisible = false;
		public bool BackgroundWorkingIsVisible
		{
			get => backgroundWorkingIsVisible;
			set => SetProperty(ref backgroundWorkingIsVisible, value);
		}


		/// <summary>
		/// Only ever cleared to null here; QueueToggleSelectionFor ignores an item equal to it, so
		/// a null item is ignored.
		/// </summary>
		private ImageDataItem selectionCache = null;
		/// <summary>
		/// Applies pending toggles first, then returns a copy made under the lock, so callers can
		/// enumerate it while the selection keeps changing.
		/// </summary>
		public IEnumerable<ImageDataItem> SelectedItems
		{
			get
			{
				ToggleSelection();
				lock (selectedItems)
					return selectedItems.Select(x => x).ToList();
			}
		}

		/// <summary>
		/// Records a pending add or remove without touching selectedItems, and updates FrontShadow
		/// at once so the thumbnail reflects the toggle immediately. A second toggle for the same
		/// item before ToggleSelection runs is dropped, not cancelled. All three selection methods
		/// take the selectedItems lock before the operations lock.
		/// </summary>
		public void QueueToggleSelectionFor(ImageDataItem item)
		{
			if (selectionCache == item) return;

			lock (selectedItems)
			{
				lock (currentSelectionOperations)
				{
					if (currentSelectionOperations.ContainsKey(item)) return;

					if (!selectedItems.Contains(item))
					{
						currentSelectionOperations.Add(item, System.Collections.Specialized.NotifyCollectionChangedAction.Add);
						item.FrontShadow = false;
					}
					else
					{
						currentSelectionOperations.Add(item, System.Collections.Specialized.NotifyCollectionChangedAction.Remove);
						item.FrontShadow = true;
					}
				}
			}
		}

		/// <summary>
		/// Drains the queue into selectedItems. An add is queued only for an unselected item, so
		/// the list gets no duplicates from here.
		/// </summary>
		public void ToggleSelection()
		{
			selectionCache = null;
			lock (selectedItems)
			{
				lock (currentSelectionOperations)
				{
					foreach (var kvp in currentSelectionOperations)
					{
						switch (kvp.Value)
						{
							case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
								selectedItems.Add(kvp.Key);
								break;
							case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
								selectedItems.Remove(kvp.Key);
								break;
						}
					}

					currentSelectionOperations.Clear();
				}
			}
		}

		/// <summary>
		/// Restores FrontShadow on both selected and pending items before emptying both
		/// collections, so no thumbnail is left looking selected.
		/// </summary>
		public void ClearSelection()
		{
			selectionCache = null;
			lock (selectedItems)
			{
				foreach (var item in selectedItems)
				{
					item.FrontShadow = true;
				}

				selectedItems.Clear();

				lock (currentSelectionOperations)
				{
					foreach (var item in currentSelectionOperations.Keys) item.FrontShadow = true;
					currentSelectionOperations.Clear();
				}
			}
		}

		#endregion

		/// <summary>
		/// Standard mode removes every front shadow. Batch download mode clears the selection and
		/// shadows all items, so the unshadowed ones are the selected ones. Other modes change
		/// nothing.
		/// </summary>
		public void UpdateToCurrentMode()
		{
			switch (State.ApplicationEngine?.ApplicationMode)
			{
				case ApplicationMode.StandardMode:
					foreach (var item in Items)
					{
						item.FrontShadow = false;
					}
					break;
				case ApplicationMode.BatchDownloadMode:
					ClearSelection();
					foreach (var item in Items)
					{
						item.FrontShadow = true;
					}
					break;
			}
		}

		internal void ChangeToMode(ApplicationMode applicationMode)
		{
			if (State.ApplicationEngine != null)
			{
				Marshaller.MarshalTask(() =>
				{
					State.ApplicationEngine!.ApplicationMode = applicationMode;
					UpdateToCurrentMode();
				});
			}
		}

		/// <summary>
		/// Does nothing, and keeps the selection, while DownloadManager is not initialized. Reading
		/// SelectedItems also applies any queued toggles first.
		/// </summary>
		public void DownloadAllHighlighted()
		{
			if (!DownloadManager.IsInitialized) return;

			foreach (var idi in SelectedItems)
			{
				DownloadManager.AddNewDownload(_booruProfile, idi);
			}

			ClearSelection();
		}

		/// <summary>
		/// Only Add and Reset are handled; other actions leave the groups as they are.
		/// </summary>
		private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (_isGrouping)
			{
				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add:
						foreach (ImageDataItem idi in e.NewItems!)
						{
							var groupKey = GetGroupKeyFor(idi);
							ImageDataItemGroup idiGroup = null;

							lock (GroupedItemsSource)
							{
								// Groups are matched by Order alone, and each item gets its
								// group's Order as its GroupId, which Execute later compares.
								idiGroup = GroupedItemsSource.FirstOrDefault(x => x.Order == groupKey.Item1);

								if (idiGroup == null)
								{
									idiGroup = new ImageDataItemGroup(GroupedItemsSource, UngroupedItems)
									{
										Order = groupKey.Item1,
										DateLabel = groupKey.Item2,
									};
									idi.GroupId = idiGroup.Order;

									bool inserted = false;
									// A new group goes before the first group with a larger Order.
									// Its header takes that group's header slot (pos - 1) and its
									// items start at that group's old FromPosition. The loop keeps
									// running after the insert, but the inserted flag stops any
									// further work.
									for (int i = 0; i < GroupedItemsSource.Count; i++)
									{
										if (!inserted)
										{
											if (GroupedItemsSource[i].Order > idiGroup.Order)
											{
												var pos = GroupedItemsSource[i].FromPosition;
												idiGroup.SetPosition(pos);

												lock (UngroupedItems)
												{
													UngroupedItems.Insert(pos - 1, idiGroup);
												}

												GroupedItemsSource.Insert(i, idiGroup);
												inserted = true;
											}
										}
									}

									if (!inserted)
									{
										// No larger group exists, so the header is appended at
										// index Count and the items start one past it.
										idiGroup.SetPosition(UngroupedItems.Count + 1);
										lock (UngroupedItems)
										{
											UngroupedItems.Add(idiGroup);
										}
										GroupedItemsSource.Add(idiGroup);
									}

									idiGroup.Add(idi);

								}
								else
								{
									idi.GroupId = idiGroup.Order;
									idiGroup.Add(idi);
								}
							}
						}
						break;
					// Grouped reset: both lists are emptied, then all current Items are replayed
					// as a single Add. That nested call already runs the scroll update, and the
					// code below runs it once more.
					case NotifyCollectionChangedAction.Reset:
						lock (GroupedItemsSource)
						{
							lock (UngroupedItems)
							{
								UngroupedItems.Clear();
							}
							GroupedItemsSource.Clear();
						}
						if (Items.Count > 0)
							Items_CollectionChanged(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, Items.ToList()));
						break;
				}
			}
			else
			{
				// In the flat view a reset only flags the command, whose next CanExecute then
				// zeroes its cached range.
				if (e.Action == NotifyCollectionChangedAction.Reset) _processingReset = true;
			}

			if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Reset)
			{
				if (UpdateScrollViewer.CanExecute(null)) UpdateScrollViewer.Execute(null);
				NotifyPaginatorUpdate();
			}
		}

		/// <summary>
		/// Computes the visible item range, with first inclusive and last exclusive, padded by
		/// extra rows on each side. Flat example: offset 250, cell height 100, viewport 500, 2
		/// extra rows each way and 4 per row give rows 0 to 10, so items 0 to 44 before clamping to
		/// Count. When grouping, the header heights above the target row are subtracted from the
		/// offset. The empty cells left by each earlier group's partial last row are then removed
		/// from the flat index.
		/// </summary>
		public void GetVisibleItemsRange(out int firstVisibleItem, out int lastVisibleItem, out int itemsPerRow, int additionalRowsBeforeVisible = 0, int additionalRowsAfterVisible = 0)
		{
			var cellSize = State.VisualAdjuster.GetAdjustedDisplay((1, 1), VisualContentType.Thumbnail, AdditionalOperation.None);
			itemsPerRow = State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail);

			int firstVisibleRow = (int)Math.Floor(ImageGridVerticalOffset / cellSize.Item2) - additionalRowsBeforeVisible;
			int lastVisibleRow = (int)Math.Ceiling((ImageGridVerticalOffset + ImageGridViewportHeight) / cellSize.Item2) + additionalRowsAfterVisible;

			if (_isGrouping)
			{
				lock (GroupedItemsSource)
				{
					int row = 0, accumulatedHeaderHeight = 0;
					// The walk stops once the summed rows pass the first visible row, leaving
					// accumulatedHeaderHeight as the height of the headers above it.
					foreach (var x in GroupedItemsSource)
					{
						if (row > firstVisibleRow)
						{
							break;
						}
						else
						{
							accumulatedHeaderHeight += x.HeaderHeight;
							row += (x.Count / itemsPerRow) + (x.Count % itemsPerRow == 0 ? 0 : 1);

							// check whether the first visible row is in this group, for the sake of having captured accumulatedHeaderHeight
							firstVisibleRow = (int)Math.Floor((ImageGridVerticalOffset - accumulatedHeaderHeight) / cellSize.Item2);
						}
					}

					// The wanted first visible row in relation to flat gallery... may provide a row number that is before the 0th item and displayed by the header
					firstVisibleRow = -additionalRowsBeforeVisible + Math.Max(0, (int)Math.Floor((ImageGridVerticalOffset - accumulatedHeaderHeight) / cellSize.Item2));
					firstVisibleRow = Math.Max(0, firstVisibleRow); // but we don't allow displaying an empty row; the header should already fill that area
					firstVisibleItem = firstVisibleRow * itemsPerRow;

					{
						int accumulatedRemaining = 0;
						foreach (var x in GroupedItemsSource)
						{
							if (firstVisibleItem < accumulatedRemaining + x.Count)
							{
								break;
							}
							else
							{
								// A group of 6 with 4 per row leaves 2 empty cells, so a grid
								// index of 8 becomes item 6, the first item of the next group. A
								// group with no partial row leaves newStart equal to itemsPerRow
								// and is skipped.
								var newStart = itemsPerRow - (x.Count % itemsPerRow);
								if (newStart > 0 && newStart != itemsPerRow)
								{
									firstVisibleItem -= newStart;
								}
								accumulatedRemaining += x.Count;
							}
						}

						firstVisibleItem = Math.Max(0, firstVisibleItem);

						// find the last visible row
						{
							int lastRow = 0, lastAccumulatedHeaderHeight = 0;
							foreach (var x in GroupedItemsSource)
							{
								if (lastRow > lastVisibleRow)
								{
									break;
								}
								else
								{
									lastAccumulatedHeaderHeight += x.HeaderHeight;
									lastRow += (x.Count / itemsPerRow) + (x.Count % itemsPerRow == 0 ? 0 : 1);

									// check whether the last visible row is in this group, for the sake of having captured accumulatedHeaderHeight
									lastVisibleRow = (int)Math.Floor((ImageGridVerticalOffset + ImageGridViewportHeight - lastAccumulatedHeaderHeight) / cellSize.Item2);
								}
							}

							// The wanted last visible row in relation to flat gallery
							lastVisibleRow = 1 + additionalRowsAfterVisible + Math.Max(0, (int)Math.Floor((ImageGridVerticalOffset + ImageGridViewportHeight - lastAccumulatedHeaderHeight) / cellSize.Item2));
							lastVisibleItem = lastVisibleRow * itemsPerRow;

							{
								int lastAccumulatedRemaining = 0;
								foreach (var x in GroupedItemsSource)
								{
									// Each whole group before the last item removes its empty
									// trailing cells. Inside the group that contains it, the index
									// is rounded up to the end of its row, but never past the
									// group's end.
									if (lastVisibleItem >= lastAccumulatedRemaining + x.Count)
									{
										var newEnd = itemsPerRow - (x.Count % itemsPerRow);
										if (newEnd > 0 && newEnd != itemsPerRow)
										{
											lastVisibleItem -= newEnd;
										}
									}
									else
									{
										var remainder = (lastVisibleItem - lastAccumulatedRemaining) % itemsPerRow;
										if (remainder == 0) break;
										else lastVisibleItem = Math.Min(lastAccumulatedRemaining + x.Count, lastVisibleItem + (itemsPerRow - Math.Abs(remainder)));
										break;
									}
									lastAccumulatedRemaining += x.Count;
								}
							}
						}
					}
				}
			}
			else
			{
				firstVisibleItem = firstVisibleRow * itemsPerRow;
				lastVisibleItem = (lastVisibleRow + 1) * itemsPerRow;
			}

			// With no items, first goes to -1 and then to 0, and last ends at 0. CanExecute reads
			// (0, 0) as nothing to show.
			if (firstVisibleItem >= Items.Count) firstVisibleItem = Items.Count - 1;
			if (lastVisibleItem >= Items.Count) lastVisibleItem = Items.Count;
			if (firstVisibleItem < 0) firstVisibleItem = 0;
			if (lastVisibleItem < 0) lastVisibleItem = 0;
		}

		#region General UI Sizes
		private double imageGridWidth;
		public double ImageGridWidth
		{
			get => imageGridWidth;
			set => SetProperty(ref imageGridWidth, value);
		}

		private double imageGridHeight;
		public double ImageGridHeight
		{
			get => imageGridHeight;
			set => SetProperty(ref imageGridHeight, value);
		}

		/// <summary>
		/// Newtonsoft serializes this field under the name "vo".
		/// </summary>
		[JsonProperty("vo")]
		private double imageGridVerticalOffset;
		public double ImageGridVerticalOffset
		{
			get => imageGridVerticalOffset;
			set => SetProperty(ref imageGridVerticalOffset, value);
		}

		private double imageGridViewportHeight;
		public double ImageGridViewportHeight
		{
			get => imageGridViewportHeight;
			set => SetProperty(ref imageGridViewportHeight, value);
		}

		private double imageGridViewportWidth;
		public double ImageGridViewportWidth
		{
			get => imageGridViewportWidth;
			set => SetProperty(ref imageGridViewportWidth, value);
		}

		private UpdateScrollViewerCommand updateScrollViewer;
		public ICommand UpdateScrollViewer => updateScrollViewer;
		#endregion

		internal static int MinKnownPaginatorStatusTextWidth = 0;
		private bool _processingReset = false;
		/// <summary>
		/// Bridges scrolling and the interest manager. CanExecute works out and caches the visible
		/// range, HasInterestIn reports those thumbnails, and Execute styles the items in that
		/// range.
		/// </summary>
		private class UpdateScrollViewerCommand : Command<GalleryViewModel>
		{
			public UpdateScrollViewerCommand(GalleryViewModel forViewModel)
				: base(forViewModel)
			{
				ViewModel._navigationEngine!.InterestManager.AddInterestTest(HasInterestIn);
			}

			/// <summary>
			/// Unregisters the interest test if the view model and engine are still reachable;
			/// every step is null-guarded because the finalizer can run after Dispose.
			/// </summary>
			~UpdateScrollViewerCommand()
			{
				ViewModel?._navigationContext?.Engine?.InterestManager.RemoveInterestTest(HasInterestIn);
			}

			/// <summary>
			/// Reports the thumbnails in the cached range, whose bounds are exclusive at the end,
			/// so the interest manager keeps those bitmaps enabled.
			/// </summary>
			public IEnumerable<BasicImageData> HasInterestIn()
			{
				if (ViewModel.Items == null) return Enumerable.Empty<BasicImageData>();

				return ViewModel.Items.Skip(cachedFirstVisibleItem).Take(cachedLastVisibleItem - cachedFirstVisibleItem).Select(idi => idi.Thumbnail);
			}

			private int cachedFirstVisibleItem;
			private int cachedLastVisibleItem;
			private int cachedItemsPerRow;

			protected override bool CanExecute()
			{
				// The reset path zeroes the cache and always lets Execute run, so a stale range is
				// never applied to the new items.
				if (ViewModel._processingReset)
				{
					ViewModel._processingReset = false;
					cachedFirstVisibleItem = 0;
					cachedLastVisibleItem = 0;
					cachedItemsPerRow = 1;
					return true;
				}

				this.ViewModel.GetVisibleItemsRange(out int firstVisibleItem, out int lastVisibleItem, out int itemsPerRow, 2, 2);

				// When the range is unchanged, Execute runs again only if some visible thumbnail
				// still has BitmapEnabled off, so it can push the interests once more.
				if (firstVisibleItem == 0 && lastVisibleItem == 0)
					return false;
				else if (firstVisibleItem == cachedFirstVisibleItem && lastVisibleItem == cachedLastVisibleItem && cachedItemsPerRow == itemsPerRow)
				{
					// No need to change anything in terms of rendered items if the page has not been scrolled
					bool anyLoadingBitmaps = false;
					for (int i = firstVisibleItem; i < lastVisibleItem; i++)
					{
						if (!ViewModel.Items[i].Thumbnail.BitmapEnabled)
						{
							anyLoadingBitmaps = true;
						}
					}

					if (!anyLoadingBitmaps) return false;
				}
				else
				{
					cachedFirstVisibleItem = firstVisibleItem;
					cachedLastVisibleItem = lastVisibleItem;
					cachedItemsPerRow = itemsPerRow;
					// A range that reaches the last item sets the index to Count.
					// PaginatorProgress then clamps it to 100; for example, with 50 items, 50 *
					// 100 / 49 = 102 becomes 100.
					if (lastVisibleItem == ViewModel.Items.Count)
					{
						ViewModel.FirstDisplayedItemIndex = ViewModel.Items.Count;
					}
					else if (firstVisibleItem < ViewModel.Items.Count)
					{
						ViewModel.FirstDisplayedItemIndex = firstVisibleItem;
					}
				}

				return base.CanExecute();
			}

			protected override void Execute()
			{
				var firstVisibleItem = this.cachedFirstVisibleItem;
				var lastVisibleItem = this.cachedLastVisibleItem;
				var itemsPerRow = this.cachedItemsPerRow;

				ViewModel._navigationEngine!.InterestManager.UpdateEnabledBasedOnInterests(ViewModel.Items?.Select(idi => idi.Thumbnail));


				if (ViewModel._isGrouping)
				{
					// Finds the group that contains the first cached item, flipping backHighlight
					// for each group skipped. Whole groups therefore alternate between the two
					// checkerboard phases.
					bool backHighlight = true;
					int groupStart = 0;
					var groupId = ViewModel.Items.Count > 0 ? ViewModel.Items[0].GroupId : 0;
					lock (ViewModel.GroupedItemsSource)
					{
						for (int i = 0; i < ViewModel.GroupedItemsSource.Count; i++)
						{
							if (groupStart + ViewModel.GroupedItemsSource[i].Count < cachedFirstVisibleItem)
							{
								backHighlight = !backHighlight;
								groupStart += ViewModel.GroupedItemsSource[i].Count;
								groupId = ViewModel.GroupedItemsSource[i][0].GroupId;
							}
							else
							{
								if (groupStart >= ViewModel.Items.Count) break;

								groupId = ViewModel.Items[groupStart].GroupId;
								break;
							}
						}
					}

					for (int i = cachedFirstVisibleItem; i < cachedLastVisibleItem; i++)
					{
						// A change of GroupId marks a new group: the phase flips and rows and
						// columns restart from that item.
						if (groupId != ViewModel.Items[i].GroupId)
						{
							backHighlight = !backHighlight;
							groupId = ViewModel.Items[i].GroupId;
							groupStart = i;
						}


						// Position within the group: with 4 per row, item 5 of a group is at r =
						// 1, c = 1, and (1 + 1) % 2 is 0. It is therefore unhighlighted unless the
						// group's phase inverts it.
						int r = (i - groupStart) / cachedItemsPerRow;
						int c = (i - groupStart) % cachedItemsPerRow;
						bool backHighlightItem = (r + c) % 2 == 1;
						if (backHighlight) backHighlightItem = !backHighlightItem;

						if (ViewModel.Items[i].BackHighlight != backHighlightItem) ViewModel.Items[i].BackHighlight = backHighlightItem;

						// Every grouped item keeps its top margin, since each group follows a
						// header. The flat view below drops the top margin only on row 0.
						bool marginTop = true;
						bool marginLeft = c != 0;
						bool marginRight = c != cachedItemsPerRow - 1;
						bool marginBottom = true;
						
						var currentMarginFlags = ViewModel.Items[i].MarginFlags;
						// The tuple order is (left, top, right, bottom), and only differing values
						// are written back.
						if (currentMarginFlags.Item1 != marginLeft ||
							currentMarginFlags.Item2 != marginTop ||
							currentMarginFlags.Item3 != marginRight ||
							currentMarginFlags.Item4 != marginBottom)
							ViewModel.Items[i].MarginFlags = (marginLeft, marginTop, marginRight, marginBottom);
					}
				}
				else
				{
					for (int i = cachedFirstVisibleItem; i < cachedLastVisibleItem; i++)
					{
						int r = i / cachedItemsPerRow;
						int c = i % cachedItemsPerRow;
						bool backHighlight = (r + c) % 2 == 1;
						if (ViewModel.Items[i].BackHighlight != backHighlight) ViewModel.Items[i].BackHighlight = backHighlight;

						bool marginTop = r != 0;
						bool marginLeft = c != 0;
						bool marginRight = c != cachedItemsPerRow - 1;
						bool marginBottom = true;
						var currentMarginFlags = ViewModel.Items[i].MarginFlags;
						if (currentMarginFlags.Item1 != marginLeft ||
							currentMarginFlags.Item2 != marginTop ||
							currentMarginFlags.Item3 != marginRight ||
							currentMarginFlags.Item4 != marginBottom)
							ViewModel.Items[i].MarginFlags = (marginLeft, marginTop, marginRight, marginBottom);
					}
				}

				// StatusMessage depends on interest in the last item, so it is re-announced after
				// the interests change.
				ViewModel.NotifyInterestsHaveBeenUpdated();
			}
		}

		private void IAPManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IAPManager.IsAdFree))
			{
				OnPropertyChanged(nameof(IsAdFree));
			}
		}

		/// <summary>
		/// For example, in BatchDownloadMode the standard-mode, download, check-downloads and
		/// cancel actions show, while the batch-mode, set-tags and settings actions hide.
		/// </summary>
		private void ApplicationEngine_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ApplicationEngine.ApplicationMode))
			{
				var applicationMode = State.ApplicationEngine.ApplicationMode;
				ActionStandardModeIsVisible = applicationMode != ApplicationMode.StandardMode;
				ActionBatchDownloadModeIsVisible = applicationMode != ApplicationMode.BatchDownloadMode;
				ActionSetTagsIsVisible = (applicationMode == ApplicationMode.StandardMode);
				ActionSettingsIsVisible = (applicationMode == ApplicationMode.StandardMode);
				ActionDownloadAllHighlightedIsVisible = applicationMode == ApplicationMode.BatchDownloadMode;
				ActionCheckActiveDownloadsIsVisible = applicationMode == ApplicationMode.BatchDownloadMode;
				ActionCancelIsVisible = applicationMode != ApplicationMode.StandardMode;
			}
		}

		private void NavigationEngine_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(NavigationEngine.BooruProfile):
					Title = _navigationEngine.BooruProfile?.Name ?? "No booru profile available";
					break;
				case nameof(NavigationEngine.Status):
				case nameof(NavigationEngine.StatusMessage):
					// The indicator turns on only while the engine runs with no items. A one-shot
					// handler on the engine's Items turns it off at the first change.
					if (_navigationEngine!.Status == EngineStatusCode.Running && _navigationEngine.Items.Count == 0 && !BackgroundWorkingIsVisible)
					{
						BackgroundWorkingIsVisible = true;
						// When BackgroundWorkingIsVisible becomes false, this event is raised from the background,
						// and then BackgroundWorkingIsVisible becomes true shortly after because the status remains running,
						// but because it's a matter of evaluating a getter, it should still show up as false and visibly blink. Stupid behavior.
						_navigationEngine.Items.CollectionChanged += Items_NotEmptyAnymore;
					}

					OnPropertyChanged(nameof(HasStatusMessage));
					OnPropertyChanged(nameof(StatusMessage));
					break;
				// FinishedSearch controls the "+" suffix on PaginatorStatus.
				case nameof(NavigationEngine.FinishedSearch):
					NotifyPaginatorUpdate();
					break;
			}
		}

		private void ApiService_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ApiService.UserInfo))
				Marshaller.MarshalTask(() => OnPropertyChanged(nameof(UserInfo)));
		}
		#region IAP/Ads
		public string DownloadsShortestSummaryText => DownloadManager.DownloadsSummary.ShortestSummaryText;
		public string DownloadsShortSummaryText => DownloadManager.DownloadsSummary.ShortSummaryText;
		public string DownloadsSummaryText => DownloadManager.DownloadsSummary.SummaryText;
		public bool ActionSecondaryCheckActiveDownloadsIsVisible => DownloadManager.DownloadsSummary.DownloadTextIsVisible;

		public bool IsAdFree => State.IAPManager.IsAdFree;
		#endregion

		#region Paginator
		internal bool ShowPaginator
		{
			get
			{
				// False whenever settings or device settings are missing, as well as when the
				// option is off.
				return State.SettingsSet?.DeviceSettings?.ShowPaginator == true;
			}
		}

		internal int PaginatorOffset => State.SettingsSet?.DeviceSettings?.PaginatorOffset ?? 0;

		private void NotifyPaginatorUpdate()
		{
			OnPropertyChanged(nameof(PaginatorProgress));
			OnPropertyChanged(nameof(PaginatorRemaining));
			OnPropertyChanged(nameof(PaginatorStatus));
		}

		/// <summary>
		/// Paginator notifications are raised only when SetProperty reports an actual change.
		/// </summary>
		private int FirstDisplayedItemIndex
		{
			get => ___firstDisplayedItemIndex;
			set
			{
				if (SetProperty(ref ___firstDisplayedItemIndex, value, nameof(FirstDisplayedItemIndex)))
				{
					NotifyPaginatorUpdate();
				}
			}
		}

		private int ___firstDisplayedItemIndex;

		/// <summary>
		/// Percentage of the last index reached by the first displayed item. For example, with 101
		/// items and index 50, 50 * 100 / 100 gives 50. Zero or one item gives 100.
		/// </summary>
		public int PaginatorProgress
		{
			get
			{
				var count = Items.Count;
				if (count > 1)
				{
					return Math.Clamp((FirstDisplayedItemIndex * 100) / (count - 1), 0, 100);
				}
				else
				{
					return 100;
				}
			}
		}

		public int PaginatorRemaining => Math.Clamp((100 - PaginatorProgress), 0, 100);

		/// <summary>
		/// Page numbers are stored from 0 and shown from 1. For example, a first displayed page of
		/// 2 and a last page of 4 on an unfinished search gives "Page 3/5+". With no items it shows
		/// "Page 1/0". An index outside the list, such as Count set at the end, shows the last
		/// page. Count is checked again after taking the lock.
		/// </summary>
		public string PaginatorStatus
		{
			get
			{
				int firstPageNumber = 0;
				int lastPageNumber = -1;

				if (Items.Count > 0)
				{
					lock (Items)
					{
						if (Items.Count > 0)
						{
							lastPageNumber = Items[Items.Count - 1].PageNumber;

							if (FirstDisplayedItemIndex >= 0 && FirstDisplayedItemIndex < Items.Count)
								firstPageNumber = Items[FirstDisplayedItemIndex].PageNumber;
							else
								firstPageNumber = lastPageNumber;
						}
					}
				}



				return $"Page {firstPageNumber + 1}/{lastPageNumber + 1}{(_navigationEngine.FinishedSearch ? "" : "+")}";
			}
		}
		#endregion

		#region Status Message
		public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

		public string StatusMessage
		{
			get
			{
				// With items present, the engine's message shows only while the last item's
				// thumbnail is of interest, meaning the end of the list is in range. With no items
				// it always shows.
				if (Items.Count > 0)
				{
					var lastItem = Items?.LastOrDefault();
					if (lastItem == null || !_navigationEngine.InterestManager.ThereIsInterestIn(lastItem.Thumbnail)) return string.Empty;
				}

				return _navigationEngine.StatusMessage;
			}
		}

		public void NotifyInterestsHaveBeenUpdated()
		{
			OnPropertyChanged(nameof(HasStatusMessage));
			OnPropertyChanged(nameof(StatusMessage));
		}
		#endregion

		private void DownloadsSummary_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "ShortestSummaryText":
					OnPropertyChanged(nameof(DownloadsShortestSummaryText)); break;
				case "ShortSummaryText":
					OnPropertyChanged(nameof(DownloadsShortSummaryText)); break;
				case "SummaryText":
					OnPropertyChanged(nameof(DownloadsSummaryText)); break;
				case "DownloadTextIsVisible":
					OnPropertyChanged(nameof(ActionSecondaryCheckActiveDownloadsIsVisible)); break;
			}
		}

		/// <summary>
		/// Removes itself before hiding the indicator, so it runs once for each time it was added.
		/// </summary>
		private void Items_NotEmptyAnymore(object sender, NotifyCollectionChangedEventArgs e)
		{
			_navigationEngine.Items.CollectionChanged -= Items_NotEmptyAnymore;
			BackgroundWorkingIsVisible = false;
		}
	}
}
