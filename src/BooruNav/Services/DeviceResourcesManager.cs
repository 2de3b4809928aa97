/*
 * Derives device limits for image work from the bandwidth, latency and image quality settings, the
 * screen size, memory readings, core count and the GPU texture limit. A data-saving mode is mapped
 * from the bandwidth level and sets how many next and previous images and thumbnails may be
 * preloaded. Each amount is further capped by the selected booru profile when its handler
 * implements the data-saving override interface. Standard sizes per content type feed the quality
 * factor multiplier. Memory, core count and texture size are read from Android and cached in
 * static fields.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using Android.Graphics;
using Android.Opengl;
using Google.Android.Material.Snackbar;
using DalbeNia.Common;
using BooruNav.Interfaces;
using AButton = Android.Widget.Button;
using AView = Android.Views.View;
using Math = System.Math;
using Point = Android.Graphics.Point;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;

namespace BooruNav.Services;

/// <summary>
/// Defines the images data saving mode.
/// </summary>
internal enum DataSavingMode
{
	No,
	Greater,
	Normal,
	Lesser
}

internal static class DeviceResourcesManager
{
	/// <summary>
	/// Zero under every data-saving mode. With none, it uses integer division over the bandwidth
	/// and latency levels' integer values and never goes below 1 before the profile cap. Example:
	/// values 5 and 4 give (5 - 2 + 4 / 2) / 2 = 2.
	/// </summary>
	internal static int AllowPreloadingNextImagesAmount
	{
		get
		{
			var verdict = DataSavingMode switch
			{
				DataSavingMode.Greater => 0,
				DataSavingMode.Normal => 0,
				DataSavingMode.Lesser => 0,
				_ => Math.Max(((int)State.SettingsSet.DeviceSettings.BandwidthLevel - 2 + (int)State.SettingsSet.DeviceSettings.LatencyLevel / 2) / 2, 1),
			};
			// Taking the minimum with the handler's value means a profile can only lower the
			// amount, never raise it.
			if (State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem is IDataSavingOverridingAPIHandler dataSavingOverridingAPIHandler)
				verdict = Math.Min(verdict, dataSavingOverridingAPIHandler.AllowPreloadingNextImagesAmount);
			return verdict;
		}
	}

	internal static int AllowPreloadingPreviousImagesAmount
	{
		get
		{
			var verdict = AllowPreloadingNextImagesAmount >= 2 ? 1 : 1;
			if (State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem is IDataSavingOverridingAPIHandler dataSavingOverridingAPIHandler)
				verdict = Math.Min(verdict, dataSavingOverridingAPIHandler.AllowPreloadingPreviousImagesAmount);
			return verdict;
		}
	}

	/// <summary>
	/// Example for the fallback: latency value 4 gives (4 + 2) / 2 = 3, and values of 2 or less
	/// still yield 2.
	/// </summary>
	internal static int AllowPreloadingNextThumbnailsAmount
	{
		get
		{
			var verdict = DataSavingMode switch
			{
				DataSavingMode.Greater => 1,
				DataSavingMode.Normal => 2,
				DataSavingMode.Lesser => 2,
				_ => Math.Max(((int)State.SettingsSet.DeviceSettings.LatencyLevel + 2) / 2, 2),
			};
			if (State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem is IDataSavingOverridingAPIHandler dataSavingOverridingAPIHandler)
				verdict = Math.Min(verdict, dataSavingOverridingAPIHandler.AllowPreloadingNextThumbnailsAmount);
			return verdict;
		}
	}

	internal static int AllowPreloadingPreviousThumbnailsAmount
	{
		get
		{
			// More than three next thumbnails allows two previous ones, otherwise one. A fallback
			// latency value of 6 gives 4 next and so 2 previous.
			var verdict = AllowPreloadingNextThumbnailsAmount > 3 ? 2 : 1;
			if (State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem is IDataSavingOverridingAPIHandler dataSavingOverridingAPIHandler)
				verdict = Math.Min(verdict, dataSavingOverridingAPIHandler.AllowPreloadingPreviousThumbnailsAmount);
			return verdict;
		}
	}

	/// <summary>
	/// Only Disastrous and ExtremelyLow bandwidth turn data saving on; Lesser is never returned
	/// here.
	/// </summary>
	internal static DataSavingMode DataSavingMode
	{
		get
		{
			return State.SettingsSet.DeviceSettings.BandwidthLevel switch
			{
				BandwidthLevel.Disastrous => DataSavingMode.Greater,
				BandwidthLevel.ExtremelyLow => DataSavingMode.Normal,
				BandwidthLevel.VeryLow => DataSavingMode.No,
				BandwidthLevel.Regular => DataSavingMode.No,
				_ => DataSavingMode.No,
			};
		}
	}

	[Obsolete]
	internal static double ImageQualityFactor => 1;

	/// <summary>
	/// Pixel count of the standard size, for example 1080 x 1920 gives 2,073,600.
	/// </summary>
	internal static double GetStandardContentPixelsFor(VisualContentType contentType)
	{
		var (standardPixelWidth, standardPixelHeight) = GetStandardContentSizeFor(contentType);
		return standardPixelWidth * standardPixelHeight;
	}
	internal static (double standardPixelWidth, double standardPixelHeight) GetStandardContentSizeFor(VisualContentType contentType)
	{
		switch (contentType)
		{
			case VisualContentType.Raw:
			case VisualContentType.FullImage:
			case VisualContentType.ZoomImage:
				var verdict = (State.Screen.MaxWidth, State.Screen.MaxHeight);
				// A null settings set or null device settings matches no case and keeps the plain
				// screen size, as Performance does. Example: a 1080 x 1920 screen under Quality
				// gives 1512 x 2688.
				switch (State.SettingsSet?.DeviceSettings?.ImageQualityMode)
				{
					case ImageQualityMode.Performance:
						break;
					case ImageQualityMode.Balanced:
						verdict = (verdict.MaxWidth * 1.2, verdict.MaxHeight * 1.2);
						break;
					case ImageQualityMode.Quality:
						verdict = (verdict.MaxWidth * 1.4, verdict.MaxHeight * 1.4);
						break;
				}
				return verdict;
			case VisualContentType.Thumbnail:
				// Columns and ratio are clamped to at least 1 and 0.5, so the division is defined.
				// Height comes from the screen width, not the screen height. Example: width 1080,
				// 3 columns, ratio 0.7 give 360 x 252.
				var columns = Math.Max(1, (State.VisualAdjuster?.GetAdjustedDisplayColumns((0d, 0d), VisualContentType.Thumbnail) ?? 1));
				var ratio = Math.Max(0.5, State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.Ratio ?? 0.7);
				return (State.Screen.MaxWidth / columns, (State.Screen.MaxWidth * ratio) / columns);
			case VisualContentType.MediumImage:
				return (State.Screen.MaxWidth * 0.75, State.Screen.MaxHeight);
			case VisualContentType.LargeImage:
				return (State.Screen.MaxWidth * 0.75, State.Screen.MaxHeight);
			default:
				return (State.Screen.MaxWidth, State.Screen.MaxHeight);
		}
	}

	/// <summary>
	/// Ratio of standard to actual pixels, above 1 when the content is smaller than the standard
	/// size. Example: a 1080 x 1920 standard and 540 x 960 content give 4.
	/// </summary>
	internal static double GetImageQualityFactorMultiplierForContent(VisualContentType contentType, (double width, double height) dimensions)
	{
		double standardPixelsCount = ImageQualityFactor;
		var (standardPixelWidth, standardPixelHeight) = GetStandardContentSizeFor(contentType);
		double standardContentPixelsCount = standardPixelsCount * standardPixelWidth * standardPixelHeight;
		double actualContentPixelsCount = dimensions.width * dimensions.height;
		// Clamping to 1 keeps a zero or negative pixel product from dividing by zero or flipping
		// the sign.
		if (actualContentPixelsCount < 1)
			actualContentPixelsCount = 1;
		double factor = standardContentPixelsCount / actualContentPixelsCount;
		return factor;
	}

	static int maxAvailableRAMInMB = 0;
	internal static int MaxAvailableRAMInMB
	{
		get
		{
			// Computed once and cached; a result of exactly 0 is recomputed on the next read.
			if (maxAvailableRAMInMB == 0)
			{
				var mi = new global::Android.App.ActivityManager.MemoryInfo();
				var activityManager = (global::Android.App.ActivityManager?)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.ActivityService);
				activityManager!.GetMemoryInfo(mi);

				// TotalMem minus AvailMem in bytes, converted to MiB and halved, less 32 while the
				// tag identifier is not ready. Example: 4096 MiB total and 1024 available give
				// 1536, or 1504 while it is not ready.
				maxAvailableRAMInMB = (int)((mi.TotalMem - mi.AvailMem) / 1024 / 1024 / 2) - (State.TagIdentifier.IsReady ? 0 : 32);
			}

			return maxAvailableRAMInMB;
		}
	}
	internal static int AvailableRAMInMB
	{
		get
		{
			// Reuses the last value for 10 seconds, except when it was 0, which is read again
			// every time.
			if (LastMemoryAvailableReadTime != null && availableRAMInMB != 0 &&
				LastMemoryAvailableReadTime.Value.AddSeconds(10) > DateTime.Now)
				return availableRAMInMB;

			var mi = new global::Android.App.ActivityManager.MemoryInfo();
			var activityManager = (global::Android.App.ActivityManager?)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.ActivityService);
			activityManager!.GetMemoryInfo(mi);

			// Same base value as MaxAvailableRAMInMB, then halved again and capped at 80: the 1504
			// example becomes 752 and then 80.
			int currentAvailableRAMInMB = (int)((mi.TotalMem - mi.AvailMem) / 1024 / 1024 / 2) - (State.TagIdentifier.IsReady ? 0 : 32);
			currentAvailableRAMInMB /= 2;
			currentAvailableRAMInMB = Math.Min(80, currentAvailableRAMInMB);
			LastMemoryAvailableReadTime = DateTime.Now;
			return availableRAMInMB = currentAvailableRAMInMB;
		}
	}
	static int availableRAMInMB = 0;

	internal static DateTime? LastMemoryAvailableReadTime;

	internal static int ProcessorCoresCount
	{
		get
		{
			if (!processorCoresCount.HasValue)
				processorCoresCount = Environment.ProcessorCount;
			return processorCoresCount.Value;
		}
	}
	static int? processorCoresCount = null;
	/// <summary>
	/// For n cores this is (n - 1) / n, or 1 / n when that is larger: 1 core gives 1, 2 give 0.5, 8
	/// give 0.875.
	/// </summary>
	internal static double ImageDataItemCreationCooldownFactor => Math.Max((ProcessorCoresCount - 1.0) / ProcessorCoresCount, 1.0 / ProcessorCoresCount);

	#region Methods
	/// <summary>
	/// -1 marks the size as not yet queried.
	/// </summary>
	static (double Width, double Height) maximumTextureSizeForDevice = (-1, -1);
	internal static (double Width, double Height) MaximumTextureSizeForDevice
	{
		get
		{
			if (maximumTextureSizeForDevice.Width < 0 || maximumTextureSizeForDevice.Height < 0)
			{
				int[] maxSize = new int[1];
				// The array passed to this method is assumed to be at least 
				// of one element, and it returns the max texture size in this
				// first element of the array.
				GLES10.GlGetIntegerv(GLES10.GlMaxTextureSize, maxSize, 0);

				// A non-positive result leaves the -1 marker, so the query is repeated on the next
				// read.
				if (maxSize.Length != 0 && maxSize[0] > 0)
					maximumTextureSizeForDevice = ((double)maxSize[0], (double)maxSize[0]);
			}

			// The fallback is a square of the smaller screen dimension, for example 1080 x 1080 on
			// a 1080 x 1920 screen.
			if (maximumTextureSizeForDevice.Width >= 0)
				return maximumTextureSizeForDevice;
			else
				return (Math.Min(State.Screen.MaxWidth, State.Screen.MaxHeight), Math.Min(State.Screen.MaxWidth, State.Screen.MaxHeight));
		}
		// Setting a negative width or height makes the next read query GL again.
		set => maximumTextureSizeForDevice = value;
	}
	#endregion
}
