/*
 * Computes display and decode sizes for images, plus thumbnail grid column and row counts, for
 * each VisualContentType. Each call reads the global State for screen metrics, orientation,
 * diagonal size and device settings, so results follow the current window. GetAdjustedDisplay
 * gives the on-screen size, and for thumbnails it divides the screen width by
 * GetAdjustedDisplayColumns. GetAdjustedDecode starts from that display size, scales it by the
 * quality settings and clamps it between half a standard content size and the source dimensions.
 * The tuple overloads only wrap the out-parameter versions.
 */
using BooruNav.Interfaces;
using BooruNav.Services;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm.Enums;
using System;


namespace BooruNav.Helpers;

internal class PhoneVisualAdjuster : IVisualAdjuster
{
    /// <summary>
    /// Only thumbnails can get more than one column; every other type, including unlisted values
    /// through default, returns 1.
    /// </summary>
    public int GetAdjustedDisplayColumns((double, double) dimensions, VisualContentType to)
    {
        switch (to)
        {
            case VisualContentType.Raw:
                return 1;
            case VisualContentType.FullImage:
                return 1;
            case VisualContentType.FitToScreen:
            case VisualContentType.FillScreen:
                return 1;
            case VisualContentType.Viewbox:
                return 1;
            case VisualContentType.Thumbnail:
                // A stored nonzero count wins; a null settings chain or a stored 0 falls through
                // to automatic sizing.
                if (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.Columns is { } overriddenColumns && overriddenColumns != 0)
                    return overriddenColumns;
                // Bands are tested from the smallest diagonal up. In each band the app width in
                // inches is divided by a band divisor, truncated, and raised to at least 2; below
                // 13 inches landscape uses a larger divisor than portrait. Example: a 6.1-inch
                // diagonal first fits under 7, so portrait gives 2.8 / 1.1 = 2.54, which becomes
                // 2, and landscape gives 6.0 / 1.35 = 4.44, which becomes 4.
                if (State.Screen.DiagonalScreenSizeInInches < 3)
                {
                    var ratio = State.Screen.Orientation == ScreenOrientation.Portrait ? 0.8 : 0.85;
                    return Math.Max((int)((double)State.Screen.HorizontalAppSizeInInches / ratio), 2);
                }
                
                if (State.Screen.DiagonalScreenSizeInInches < 5.5)
                {
                    var ratio = State.Screen.Orientation == ScreenOrientation.Portrait ? 1.1 : 1.2;
                    return Math.Max((int)((double)State.Screen.HorizontalAppSizeInInches / ratio), 2);
                }

                if (State.Screen.DiagonalScreenSizeInInches < 7)
                {
                    var ratio = State.Screen.Orientation == ScreenOrientation.Portrait ? 1.1 : 1.35;
                    return Math.Max((int)((double)State.Screen.HorizontalAppSizeInInches / ratio), 2);
                }

                if (State.Screen.DiagonalScreenSizeInInches < 13)
                {
                    var ratio = State.Screen.Orientation == ScreenOrientation.Portrait ? 1.6 : 1.8;
                    return Math.Max((int)((double)State.Screen.HorizontalAppSizeInInches / ratio), 2);
                }

                if (State.Screen.DiagonalScreenSizeInInches < 18)
                {
                    return Math.Max((int)((double)State.Screen.HorizontalAppSizeInInches / 2.5), 2);
                }

                if (State.Screen.DiagonalScreenSizeInInches < 32)
                {
                    return Math.Max((int)((double)State.Screen.HorizontalAppSizeInInches / 4), 2);
                }

                return Math.Max((int)((double)State.Screen.HorizontalAppSizeInInches / 7), 2);
            case VisualContentType.MediumImage:
                return 1;
            case VisualContentType.LargeImage:
                return 1;
            case VisualContentType.ZoomImage:
                return 1;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Marked Obsolete. A stored nonzero count wins; otherwise any orientation but Landscape gets 3
    /// thumbnail rows and Landscape gets 2.
    /// </summary>
    [Obsolete]
    public int GetAdjustedDisplayRows((double, double) dimensions, VisualContentType to)
    {
        switch (to)
        {
            case VisualContentType.Raw:
                return 1;
            case VisualContentType.FullImage:
                return 1;
            case VisualContentType.FitToScreen:
            case VisualContentType.FillScreen:
                return 1;
            case VisualContentType.Viewbox:
                return 1;
            case VisualContentType.Thumbnail:
                if (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.Rows is { } overriddenRows && overriddenRows != 0)
                    return overriddenRows;
                if (State.Screen.Orientation != ScreenOrientation.Landscape)
                    return 3;
                return 2;
            case VisualContentType.MediumImage:
                return 1;
            case VisualContentType.LargeImage:
                return 1;
            case VisualContentType.ZoomImage:
                return 1;
            default:
                return 1;
        }
    }
    
    /// <summary>
    /// The tuple is passed by value, so the cases that rescale Item1 and Item2 change only this
    /// method's copy. Raw, FullImage, the three image sizes and unlisted types return the input
    /// unchanged.
    /// </summary>
    public void GetAdjustedDisplay((double, double) dimensions, VisualContentType to, AdditionalOperation additionalOperations, out double adjustedWidth,
        out double adjustedHeight)
    {
        switch (to)
        {
            case VisualContentType.Raw:
                adjustedWidth = dimensions.Item1;
                adjustedHeight = dimensions.Item2;
                break;
            case VisualContentType.FullImage:
                adjustedWidth = dimensions.Item1;
                adjustedHeight = dimensions.Item2;
                break;
            case VisualContentType.FitToScreen:
            {
                var screenWidth = State.Screen.VirtualWidth;
                var screenHeight = State.Screen.VirtualHeight;
                // A zero side skips scaling, which avoids a division by zero, and the input comes
                // back as is. The smaller ratio keeps the whole image on the virtual screen:
                // 1000x500 on 400x800 gives ratios 0.4 and 1.6, so the result is 400x200.
                if (dimensions.Item1 != 0 && dimensions.Item2 != 0)
                {
                    var widthRatio = screenWidth / dimensions.Item1;
                    var heightRatio = screenHeight / dimensions.Item2;
                    var ratio = Math.Min(widthRatio, heightRatio);
                    dimensions.Item1 *= ratio;
                    dimensions.Item2 *= ratio;
                }

                adjustedWidth = dimensions.Item1;
                adjustedHeight = dimensions.Item2;
                break;
            }
            case VisualContentType.FillScreen:
            {
                // This case uses Width and Height rather than the virtual size, and takes the
                // larger ratio. The image therefore covers the screen and may overflow one axis:
                // the same 1000x500 on 400x800 becomes 1600x800.
                var screenWidth = State.Screen.Width;
                var screenHeight = State.Screen.Height;
                if (dimensions.Item1 != 0 && dimensions.Item2 != 0)
                {
                    var widthRatio = screenWidth / dimensions.Item1;
                    var heightRatio = screenHeight / dimensions.Item2;
                    var ratio = Math.Max(widthRatio, heightRatio);
                    dimensions.Item1 *= ratio;
                    dimensions.Item2 *= ratio;
                }

                adjustedWidth = dimensions.Item1;
                adjustedHeight = dimensions.Item2;
                break;
            }
            case VisualContentType.Viewbox:
            {
                // Bands are tested from the largest diagonal down: 0.6 above 30 inches, 0.4 above
                // 17, 0.6 above 12.5, 0.8 above 7.5, else 1.
                double ratio = 1;
                if (State.Screen.DiagonalScreenSizeInInches > 30)
                    ratio = 0.6;
                else if (State.Screen.DiagonalScreenSizeInInches > 17)
                    ratio = 0.4;
                else if (State.Screen.DiagonalScreenSizeInInches > 12.5)
                    ratio = 0.6;
                else if (State.Screen.DiagonalScreenSizeInInches > 7.5)
                    ratio = 0.8;
                
                // Example: a 10-inch screen gives 0.8, so a virtual maximum of 1280 becomes 1024.
                // A custom UI scale of 1.5 then makes 1536, which the next check caps back to
                // 1280.
                var maxDeviceWidth = State.Screen.VirtualMaxWidth * ratio;
                maxDeviceWidth *= State.PreviewingSettingsSet?.DeviceSettings?.CustomUIScaleFactor ?? 1;
                if (maxDeviceWidth > State.Screen.VirtualMaxWidth)
                    maxDeviceWidth = State.Screen.VirtualMaxWidth;
                var windowWidth = State.Screen.Width;
                var newWidth = windowWidth;
                // Reads PreviewingSettingsSet rather than SettingsSet, and defaults to
                // ScaleToScreen when that chain is null. ScaleToScreenOrWindow takes the smaller
                // of the window and maximum widths, and NoScaling keeps the window width. The
                // height always passes through unscaled.
                switch (State.PreviewingSettingsSet?.DeviceSettings?.UIScaleStrategy ?? Models.Settings.UIScaleStrategy.ScaleToScreen)
                {
                    case Models.Settings.UIScaleStrategy.ScaleToScreenOrWindow:
                        if (windowWidth < maxDeviceWidth)
                            newWidth = windowWidth;
                        else
                            newWidth = maxDeviceWidth;
                        break;
                    case Models.Settings.UIScaleStrategy.ScaleToScreen:
                        newWidth = maxDeviceWidth;
                        break;
                    case Models.Settings.UIScaleStrategy.ScaleToWindow:
                        newWidth = windowWidth;
                        break;
                    case Models.Settings.UIScaleStrategy.NoScaling:
                        break;
                }

                adjustedWidth = newWidth;
                adjustedHeight = dimensions.Item2;
                break;
            }
            case VisualContentType.Thumbnail:
            {
                var screenWidth = State.Screen.Width;
                var screenHeight = State.Screen.Height;
                // A stored ratio replaces 0.7 whenever present; unlike the column and row
                // overrides, a stored 0 is not skipped.
                var ratio = 0.7;
                if (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.Ratio is { } overriddenRatio)
                    ratio = overriddenRatio;
                var newWidth = screenWidth / GetAdjustedDisplayColumns(dimensions, to);
                var newHeight = newWidth * ratio;

                // With ScaleProportionally, the source is scaled by the larger ratio so it covers
                // the cell; otherwise the cell size itself is returned. Example: a width of 1080
                // over 3 columns gives a 360x252 cell, and a 1000x500 source has ratios 0.36 and
                // 0.504, so it becomes 504x252.
                if ((additionalOperations & AdditionalOperation.ScaleProportionally) != 0)
                {
                    if (dimensions.Item1 != 0 && dimensions.Item2 != 0)
                    {
                        var widthRatio = newWidth / dimensions.Item1;
                        var heightRatio = newHeight / dimensions.Item2;
                        var r = Math.Max(widthRatio, heightRatio);
                        dimensions.Item1 *= r;
                        dimensions.Item2 *= r;
                    }
                }
                else
                {
                    dimensions.Item1 = newWidth;
                    dimensions.Item2 = newHeight;
                }

                adjustedWidth = Math.Floor(dimensions.Item1);
                adjustedHeight = Math.Floor(dimensions.Item2);
                break;
            }
            case VisualContentType.MediumImage:
                adjustedWidth = dimensions.Item1;
                adjustedHeight = dimensions.Item2;
                break;
            case VisualContentType.LargeImage:
                adjustedWidth = dimensions.Item1;
                adjustedHeight = dimensions.Item2;
                break;
            case VisualContentType.ZoomImage:
                adjustedWidth = dimensions.Item1;
                adjustedHeight = dimensions.Item2;
                break;
            default:
                adjustedWidth = dimensions.Item1;
                adjustedHeight = dimensions.Item2;
                break;
        }
    }
    
    public (double width, double height) GetAdjustedDisplay((double, double) dimensions, VisualContentType to, AdditionalOperation additionalOperations = AdditionalOperation.None)
    {
        GetAdjustedDisplay(dimensions, to, additionalOperations, out var adjustedWidth, out var adjustedHeight);
        return (adjustedWidth, adjustedHeight);
    }

    /// <summary>
    /// Clamps run in a fixed order: down to the standard bound, up to half of it, then down to the
    /// source. Each clamp replaces width and height together when either one crosses its bound, so
    /// the result takes the bound's shape, not the computed one.
    /// </summary>
    public void GetAdjustedDecode((double, double) dimensions, VisualContentType to, AdditionalOperation additionalOperations, out double adjustedWidth,
        out double adjustedHeight)
    {
        var standardSize = DeviceResourcesManager.GetStandardContentSizeFor(to);
        standardSize = ScaleHelper.ScaleToFitDimensions(dimensions, standardSize);
        // Matches only the exact value AddOnePixelToWidth; the added pixel widens the standard
        // bound used by the clamps below.
        if (additionalOperations is not AdditionalOperation.None and AdditionalOperation.AddOnePixelToWidth)
            standardSize.Item1++;
        GetAdjustedDisplay(dimensions, to, additionalOperations, out adjustedWidth, out adjustedHeight);
        adjustedWidth = (int)(adjustedWidth * DeviceResourcesManager.ImageQualityFactor);
        adjustedHeight = (int)(adjustedHeight * DeviceResourcesManager.ImageQualityFactor);
        // First quality reduction, applied before the clamps; Quality mode or a null settings
        // chain leaves the size as is.
        switch (State.SettingsSet?.DeviceSettings?.ImageQualityMode)
        {
            case ImageQualityMode.Quality:
                break;
            case ImageQualityMode.Performance:
                adjustedWidth *= 0.5;
                adjustedHeight *= 0.5;
                break;
            case ImageQualityMode.Balanced:
                adjustedWidth *= 0.7;
                adjustedHeight *= 0.7;
                break;
        }

        // Example: with a bound of 400x300, a computed 500x200 exceeds on width, so both become
        // 400x300. The next check then passes, since 400 ≥ 200 and 300 ≥ 150.
        if (adjustedWidth > standardSize.Item1 || adjustedHeight > standardSize.Item2)
        {
            adjustedWidth = standardSize.Item1;
            adjustedHeight = standardSize.Item2;
        }

        if (adjustedWidth < standardSize.Item1 / 2 || adjustedHeight < standardSize.Item2 / 2)
        {
            adjustedWidth = standardSize.Item1 / 2;
            adjustedHeight = standardSize.Item2 / 2;
        }

        // Runs last among the clamps, so the source wins over the half-size floor: a 350x800
        // source turns 400x300 into 350x800.
        if (adjustedWidth > dimensions.Item1 || adjustedHeight > dimensions.Item2)
        {
            adjustedWidth = dimensions.Item1;
            adjustedHeight = dimensions.Item2;
        }

        // Applied after the clamps to every type but Thumbnail, so it can go below both the
        // half-size floor and the source. Performance mode thus multiplies by 0.5 before the
        // clamps and by 0.7 after them.
        if (to != VisualContentType.Thumbnail)
        {
            switch (State.SettingsSet?.DeviceSettings?.ImageQualityMode)
            {
                case ImageQualityMode.Quality:
                    break;
                case ImageQualityMode.Performance:
                    adjustedWidth *= 0.7;
                    adjustedHeight *= 0.7;
                    break;
                case ImageQualityMode.Balanced:
                    adjustedWidth *= 0.83;
                    adjustedHeight *= 0.83;
                    break;
            }
        }
    }
    
    public (double width, double height) GetAdjustedDecode((double, double) dimensions, VisualContentType to, AdditionalOperation additionalOperations = AdditionalOperation.None)
    {
        GetAdjustedDecode(dimensions, to, additionalOperations, out var adjustedWidth, out var adjustedHeight);
        return (adjustedWidth, adjustedHeight);
    }
}
