/*
 * Applies the current theme's colors to Android views: icons found by id, check boxes, radio
 * buttons, switches, seek and progress bars, edit texts, plain views and buttons. The filters and
 * tint lists are expression-bodied properties, so each read builds a new object from
 * ThemeManager.CurrentTheme, and no instance is shared between calls. ApplyThemeTo handles each
 * optional group on its own, skipping null groups and wrapping each in its own try/catch, so a
 * failure ends only that group. For edit texts, it styles the cursor and selection handles through
 * public setters from API 29 on, and through reflection on private TextView and Editor fields
 * before that.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang.Reflect;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using AndroidX.Core.Widget;
using BooruNav.Android.PlatformUtils;
using BooruNav.Services;
using DalbeNia.Common.Helpers;

namespace BooruNav.Helpers;

internal static class ThemeHelper
{
    /// <summary>
    /// SrcIn keeps the icon's alpha shape and replaces its color with the theme's category icon
    /// color.
    /// </summary>
    private static PorterDuffColorFilter categoryIconColorFilter => new(ThemeManager.CurrentTheme.CategoryIconColor, PorterDuff.Mode.SrcIn);
    private static ColorStateList monoGrayTintList => ColorStateList.ValueOf(ThemeManager.CurrentTheme.WitheredAccentColor);
    /// <summary>
    /// Blends the theme's white and black colors with weight .25, then sets alpha .7. The solid
    /// variant below is the same blend without the alpha change and is used for the seek bar thumb
    /// in grayscale mode.
    /// </summary>
    private static ColorStateList monoMonoTintList => ColorStateList.ValueOf(ColorHelper.SetAlpha(ColorHelper.BlendColors(ThemeManager.CurrentTheme.WhiteColor, ThemeManager.CurrentTheme.BlackColor, .25d), .7d));
    private static ColorStateList monoMonoSolidTintList => ColorStateList.ValueOf(ColorHelper.BlendColors(ThemeManager.CurrentTheme.WhiteColor, ThemeManager.CurrentTheme.BlackColor, .25d));

    /// <summary>
    /// Android checks the state sets in order and uses the first match; a negative attribute id
    /// matches when that state is absent. Unfocused edit texts get light gray, and focused ones get
    /// the darker withered accent.
    /// </summary>
    private static ColorStateList editTextGrayTintList => new(
        new[]
        {
            new[] { -global::Android.Resource.Attribute.StateFocused },
            new[] { global::Android.Resource.Attribute.StateFocused }
        },
        new[]
        {
            (int)global::Android.Graphics.Color.LightGray,
            (int)ThemeManager.CurrentTheme.DarkWitheredAccentColor
        });

    /// <summary>
    /// Unchecked buttons are light gray and checked ones take the withered accent; this list serves
    /// both check boxes and radio buttons.
    /// </summary>
    private static ColorStateList checkboxGrayTintList => new(
        new[]
        {
            new[] { -global::Android.Resource.Attribute.StateChecked },
            new[] { global::Android.Resource.Attribute.StateChecked }
        },
        new[]
        {
            (int)global::Android.Graphics.Color.LightGray,
            (int)ThemeManager.CurrentTheme.WitheredAccentColor
        });
    
    /// <summary>
    /// Order matters. The checked set comes first, so a checked switch shows the accent even when
    /// disabled; an unchecked disabled switch is gray, and the empty set catches every other state
    /// as light gray.
    /// </summary>
    private static ColorStateList switchGrayTintList => new(
        new[]
        {
            new int[]
            {
                global::Android.Resource.Attribute.StateChecked
            },
            new int[] { -global::Android.Resource.Attribute.StateEnabled },
            new int[] { }
        },
        new[]
        {
            (int)ThemeManager.CurrentTheme.WitheredAccentColor,
            (int)global::Android.Graphics.Color.Gray,
            (int)global::Android.Graphics.Color.LightGray
        });

    /// <summary>
    /// A single empty state set matches every state, which gives one constant accent color.
    /// </summary>
    private static ColorStateList rippleGrayTintList => new(
        new[]
        {
            Array.Empty<int>()
        },
        new[]
        {
            (int)ThemeManager.CurrentTheme.WitheredAccentColor
        });

    /// <summary>
    /// Builds the same single-empty-state list for any given color, so that color applies in every
    /// state.
    /// </summary>
    internal static ColorStateList GetColorStateListFor(global::Android.Graphics.Color color)
    {
        return new(
            new[]
            {
                Array.Empty<int>()
            },
            new[]
            {
                (int)color
            });
    }
    
    /// <summary>
    /// Every parameter except activity is optional, and null groups are skipped. Exceptions are
    /// swallowed per group, so a failing view stops the remaining views of its group while other
    /// groups still run.
    /// </summary>
    internal static void ApplyThemeTo(Activity activity,
        IEnumerable<int>? imageViewIds = null,
        IEnumerable<CompoundButton>? checkboxes = null,
        IEnumerable<SeekBar>? seekBars = null,
        IEnumerable<ProgressBar>? progressBars = null,
        IEnumerable<RadioButton>? radioButtons = null,
        IEnumerable<Switch>? switches = null,
        IEnumerable<EditText>? editTexts = null,
        IEnumerable<View>? rectangles = null,
        IEnumerable<Button>? buttons = null,
        bool grayscale = false)
    {
        if (imageViewIds is not null)
        {
            try
            {
                foreach (var id in imageViewIds)
                {
                    // If an id is not found in the activity, FindViewById yields null and the next
                    // line throws. The catch then ends this loop, so the later ids stay untinted.
                    var iv = activity.FindViewById<ImageView>(id)!;
                    iv.SetColorFilter(categoryIconColorFilter);
                }
            }
            catch (Exception ignored) {}
        }

        if (checkboxes is not null)
        {
            try
            {
                foreach (var checkbox in checkboxes)
                {
                    CompoundButtonCompat.SetButtonTintList(checkbox, checkboxGrayTintList);
                }
            }
            catch (Exception ignored) {}
        }

        if (radioButtons is not null)
        {
            try
            {
                foreach (var checkbox in radioButtons)
                {
                    CompoundButtonCompat.SetButtonTintList(checkbox, checkboxGrayTintList);
                }
            }
            catch (Exception ignored) {}
        }

        if (switches is not null)
        {
            try
            {
                foreach (var sw in switches)
                {
                    // The track and thumb share one state list. A switch with no track or thumb
                    // drawable throws here and stops the rest of the group.
                    sw.TrackDrawable!.SetTintList(switchGrayTintList);
                    sw.ThumbDrawable!.SetTintList(switchGrayTintList);
                }
            }
            catch (Exception ignored) {}
        }

        if (seekBars is not null)
        {
            try
            {
                // Grayscale tints the progress and secondary progress with the semi-transparent
                // blend and the thumb with the opaque blend. Otherwise the progress and thumb take
                // the withered accent, and the secondary progress is left untouched.
                if (grayscale)
                {
                    foreach (var sb in seekBars)
                    {
                        sb.ProgressTintList = monoMonoTintList;
                        sb.SecondaryProgressTintList = monoMonoTintList;
                        sb.ThumbTintList = monoMonoSolidTintList;
                    }
                }
                else
                {
                    foreach (var sb in seekBars)
                    {
                        sb.ProgressTintList = monoGrayTintList;
                        sb.ThumbTintList = monoGrayTintList;
                    }
                }
            }
            catch (Exception ignored) {}
        }

        if (progressBars is not null)
        {
            try
            {
                foreach (var sb in progressBars)
                {
                    sb.ProgressTintList = monoGrayTintList;
                }
            }
            catch (Exception ignored) {}
        }

        // editTexts is enumerated three times, for the background tint, the selection handles and
        // the cursor, so a lazily built sequence is evaluated again for each pass.
        if (editTexts is not null)
        {
            try
            {
                foreach (var et in editTexts)
                {
                    et.BackgroundTintList = editTextGrayTintList;
                }
                
                {
                    var color = ThemeManager.CurrentTheme.WitheredAccentColor;
                    foreach (var et in editTexts)
                    {
                        // tPx is the handle size in pixels for 13 sp, vPx is half of it and serves
                        // as the corner radius, and insetPx is the padding for 24 sp; all three
                        // are recomputed for each edit text.
                        var tPx = ComplexUnitTypeHelper.SpToPx(activity, 13);
                        var vPx = tPx / 2f;
                        var insetPx = ComplexUnitTypeHelper.SpToPx(activity, 24);
                        // The setters for TextSelectHandleLeft, TextSelectHandleRight,
                        // TextSelectHandle and TextCursorDrawable exist from API 29 on, so older
                        // versions go through reflection instead.
                        if ((int)Build.VERSION.SdkInt >= 29)
                        {
                            {
                                var x = new GradientDrawable(GradientDrawable.Orientation.BottomTop, new[] { (int)color, (int)color });
                                x.SetSize((int)(tPx), (int)(tPx));
                                // SetCornerRadii takes x/y pairs in the order top-left, top-right,
                                // bottom-right, bottom-left. The left handle leaves its top-right
                                // corner square, the right handle its top-left, and the center
                                // handle is rounded on all four corners.
                                x.SetCornerRadii(new[]
                                {
                                    vPx, vPx, 0, 0, //top
                                    vPx, vPx, vPx, vPx, //bottom
                                });
                                // The inset on the inner side is half of the others (right for the
                                // left handle, left for the right handle), which places each
                                // square nearer that side of its bounds.
                                et.TextSelectHandleLeft = new InsetDrawable(x, insetPx, insetPx, insetPx / 2, insetPx);
                            }

                            {
                                var x = new GradientDrawable(GradientDrawable.Orientation.BottomTop, new[] { (int)color, (int)color });
                                x.SetSize((int)(tPx), (int)(tPx));
                                x.SetCornerRadii(new[]
                                {
                                    0, 0, //top
                                    vPx, vPx, //top
                                    vPx, vPx, vPx, vPx, //bottom
                                });
                                et.TextSelectHandleRight = new InsetDrawable(x, insetPx / 2, insetPx, insetPx, insetPx);
                            }
                            {
                                var x = new GradientDrawable(GradientDrawable.Orientation.BottomTop, new[] { (int)color, (int)color });
                                // tPx * 12/13 is integer arithmetic, so the center handle is
                                // slightly narrower than it is tall: with tPx at 39, it is 36 by
                                // 39.
                                x.SetSize(tPx * 12/13, (int)(tPx));
                                x.SetCornerRadii(new[]
                                {
                                    vPx, vPx, //top
                                    
                                    vPx, vPx, //top
                                    
                                    vPx, vPx, //bottom
                                    vPx, vPx, //bottom
                                });
                                et.TextSelectHandle = new InsetDrawable(x, insetPx, insetPx, insetPx, insetPx);
                            }
                        }
                        else
                        {
                            // selection handles
                            var fieldEditor = Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField("mEditor")!;
                            if (!fieldEditor.Accessible)
                            {
                                fieldEditor.Accessible = true;
                            }

                            var editorObj = fieldEditor.Get(et)!; //mEditor
                            var editorObjClass = editorObj.Class; //type of mEditor

                            // fieldsH and fieldsHDrawableRes are parallel arrays. Index i pairs an
                            // Editor drawable field with the TextView field that holds its
                            // resource id, which is used when the Editor has not yet created that
                            // drawable.
                            var fieldsH = new[]
                            {
                                "mSelectHandleLeft",
                                "mSelectHandleRight",
                                "mSelectHandleCenter",
                            };
                            var fieldsHDrawableRes = new[]
                            {
                                "mTextSelectHandleLeftRes",
                                "mTextSelectHandleRightRes",
                                "mTextSelectHandleRes",
                            };
                            for (var i = 0; i < fieldsH.Length; i++)
                            {
                                var fieldSelectHandleX = editorObjClass.GetDeclaredField(fieldsH[i])!;
                                if (!fieldSelectHandleX.Accessible)
                                {
                                    fieldSelectHandleX.Accessible = true;
                                }

                                // When the Editor field is still null, the drawable is loaded from
                                // the resource id stored on the TextView, so a tinted handle is
                                // written back either way.
                                if (fieldSelectHandleX.Get(editorObj) is not Drawable drawableX)
                                {
                                    var fieldTextSelectHandleX =
                                        Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField(fieldsHDrawableRes[i])!;
                                    if (!fieldTextSelectHandleX.Accessible)
                                    {
                                        fieldTextSelectHandleX.Accessible = true;
                                    }

                                    var mSelectHandleLeft = fieldTextSelectHandleX.GetInt(et);
                                    drawableX = ContextCompat.GetDrawable(et.Context!, mSelectHandleLeft)!;
                                }

                                if (drawableX != null)
                                {
                                    // Mutate gives this drawable its own state, so the color
                                    // filter does not spread to other instances loaded from the
                                    // same resource. The tinted drawable is then stored back into
                                    // the Editor field.
                                    var drawableMutateS = drawableX.Mutate();
                                    drawableMutateS!.SetColorFilter(color, PorterDuff.Mode.SrcIn);
                                    fieldSelectHandleX.Set(editorObj, drawableMutateS);
                                }
                            }
                        }
                    }

                    foreach (var et in editTexts)
                    {
                        if ((int)Build.VERSION.SdkInt >= 29)
                        {
                            // On API 29 and later the cursor is a solid bar 2 sp wide and as tall
                            // as the text size in pixels.
                            var drawableForCursor = new GradientDrawable(GradientDrawable.Orientation.BottomTop, new[] { (int)color, (int)color });
                            drawableForCursor.SetSize(ComplexUnitTypeHelper.SpToPx(activity, 2), (int)et.TextSize);
                            et.TextCursorDrawable = drawableForCursor;
                        }
                        else
                        {
                            // cursor
                            // get drawable resource
                            var fieldCursorDrawableResId = Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField("mCursorDrawableRes");
                            fieldCursorDrawableResId!.Accessible = true;
                            var drawableResId = fieldCursorDrawableResId!.GetInt(et);

                            // get editor
                            var fieldEditor = Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField("mEditor");
                            fieldEditor!.Accessible = true;
                            var editorObj = fieldEditor.Get(et)!; // mEditor
                            var editorObjClass = editorObj.Class; // type of mEditor

                            // This branch runs only on API 28, where the Editor holds one cursor
                            // drawable in mDrawableForCursor. Earlier versions keep an array of
                            // two in mCursorDrawable, so both entries are loaded, mutated and
                            // tinted.
                            if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.P)
                            {
                                var cd = ContextCompat.GetDrawable(et.Context!, drawableResId)!;
                                cd.SetColorFilter(color, PorterDuff.Mode.SrcIn);
                                var fieldDrawableForCursor = editorObjClass.GetDeclaredField("mDrawableForCursor");
                                fieldDrawableForCursor!.Accessible = true;
                                fieldDrawableForCursor.Set(editorObj!, cd);
                            }
                            else
                            {
                                var drawables = new Drawable[]
                                {
                                    ContextCompat.GetDrawable(et.Context!, drawableResId)!.Mutate()!,
                                    ContextCompat.GetDrawable(et.Context!, drawableResId)!.Mutate()!
                                };
                                drawables[0].SetColorFilter(color, PorterDuff.Mode.SrcIn);
                                drawables[1].SetColorFilter(color, PorterDuff.Mode.SrcIn);
                                var fieldCursorDrawable = editorObjClass.GetDeclaredField("mCursorDrawable");
                                fieldCursorDrawable!.Accessible = true;
                                fieldCursorDrawable.Set(editorObj, drawables);
                            }
                        }
                    }
                }
            }
            catch (Exception ignored) {}
        }

        // Plain views get a solid background in the withered accent color.
        if (rectangles is not null)
        {
            try
            {
                foreach (var recView in rectangles)
                {
                    recView.SetBackgroundColor(ThemeManager.CurrentTheme.WitheredAccentColor);
                }
            }
            catch (Exception ignored) {}
        }
        
        if (buttons is not null)
        {
            try
            {
                foreach (var recView in buttons)
                {
                    // ViewCompat.SetBackgroundTintList tints the existing background instead of
                    // replacing it, and a new list is built from ButtonColor for each button.
                    ViewCompat.SetBackgroundTintList(recView, ColorStateList.ValueOf(ThemeManager.CurrentTheme.ButtonColor));
                }
            }
            catch (Exception ignored) {}
        }
    }
}
