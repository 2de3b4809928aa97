/*
 * Defines flag options, target content kinds and a contract for converting a (width, height) pair
 * into display or decode sizes for a target kind. Each sizing method comes in an out-parameter
 * form and a tuple-returning form whose AdditionalOperation defaults to None. The flags combine,
 * so a value of 3 requests both proportional scaling and the extra width pixel.
 */
namespace BooruNav.Interfaces;

using System;

[Flags]
public enum AdditionalOperation
{
    None = 0,
    ScaleProportionally = 1,
    AddOnePixelToWidth = 2
}

public enum VisualContentType
{
    Raw,
    FullImage,
    FitToScreen,
    FillScreen,
    Viewbox,
    Thumbnail,
    ThumbnailColumn,
    MediumImage,
    LargeImage,
    ZoomImage
}

public interface IVisualAdjuster
{
    int GetAdjustedDisplayColumns((double, double) dimensions, VisualContentType to);
    int GetAdjustedDisplayRows((double, double) dimensions, VisualContentType to);
    void GetAdjustedDisplay((double, double) dimensions, VisualContentType to, AdditionalOperation additionalOperations, out double adjustedWidth, out double adjustedHeight);
    (double width, double height) GetAdjustedDisplay((double, double) dimensions, VisualContentType to, AdditionalOperation additionalOperations = AdditionalOperation.None);
    void GetAdjustedDecode((double, double) dimensions, VisualContentType to, AdditionalOperation additionalOperations, out double adjustedWidth, out double adjustedHeight);
    (double width, double height) GetAdjustedDecode((double, double) dimensions, VisualContentType to, AdditionalOperation additionalOperations = AdditionalOperation.None);
}
