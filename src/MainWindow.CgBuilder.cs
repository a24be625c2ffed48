/*
 * Saves the current title and logo settings as a JSON .cg file and loads a chosen file back,
 * either to preview it or to send it to the output window. It also runs the on-canvas preview. The
 * title and logo overlays can be dragged, but only within the canvas. Each position is kept both
 * in pixels and as a 0–1 fraction (_titleX/_titleY, _logoX/_logoY), so the overlays can be placed
 * again after a resize or a change of size. The logo can have a chosen colour keyed out, and that
 * colour can be sampled by clicking on the logo while pick mode is on. A few static helpers
 * convert colours and choose readable button text.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SeldaNex;

public partial class MainWindow
{
    private void SaveCgFromTitle_Click(object s, RoutedEventArgs e)
    {
        // The dialog suggests a new .cg name, and any result other than true (cancel or close)
        // returns with nothing written.
        var dlg = new SaveFileDialog { Filter = "CG LorveVex|*.cg", FileName = "NuovoCG.cg" };

        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // IncludeLogo is true only when the logo preview is shown and a logo path is set, so a
            // hidden or missing logo is saved as excluded.
            var doc = new CgDocument
            {
                Name = Path.GetFileNameWithoutExtension(dlg.FileName),
                Title = CaptureTitlePreset(),
                Logo = CaptureLogoPreset(),
                IncludeLogo = _previewLogoVisible && !string.IsNullOrWhiteSpace(_logoPath)
            };

            // Any write or serialization error is caught below and shown in a message box instead
            // of propagating out of the click handler.
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(doc, ProfileJsonOptions));

            // Paths are compared case-insensitively, so saving again over a listed file does not
            // add a duplicate entry; the existing entry is kept as it is.
            if (!CgFiles.Any(x => string.Equals(x.FilePath, dlg.FileName, StringComparison.OrdinalIgnoreCase)))
            {
                CgFiles.Add(new CgListItem
                {
                    Name = Path.GetFileName(dlg.FileName),
                    FilePath = dlg.FileName
                });
            }

            CgStatusText.Text = "CG salvato: " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Errore salvataggio CG: " + ex.Message);
        }
    }
    /// <summary>
    /// Loads the selected file, copies its values into the editor controls, then forces the title
    /// preview on and refreshes it.
    /// </summary>
    private void PreviewCg_Click(object s, RoutedEventArgs e)
    {
        var selected = CgFilesList.SelectedItem as CgListItem;
        if (selected == null)
        {
            MessageBox.Show("Seleziona un file CG.");
            return;
        }

        // A null result is treated as an invalid file, and the handler stops before any control is
        // changed.
        var doc = LoadCgDocument(selected.FilePath);
        if (doc == null)
        {
            MessageBox.Show("File CG non valido.");
            return;
        }

        ApplyCgToUi(doc);
        _previewTitleVisible = true;
        ApplyTitleLive(true);
    }

    /// <summary>
    /// Same loading steps as the preview, but the document is then sent to the output window;
    /// EnsureOutput is called right before _output is used.
    /// </summary>
    private void ProgramCg_Click(object s, RoutedEventArgs e)
    {
        var selected = CgFilesList.SelectedItem as CgListItem;
        if (selected == null)
        {
            MessageBox.Show("Seleziona un file CG.");
            return;
        }

        var doc = LoadCgDocument(selected.FilePath);
        if (doc == null)
        {
            MessageBox.Show("File CG non valido.");
            return;
        }

        ApplyCgToUi(doc);
        EnsureOutput();
        _output.ShowCg(doc);
    }

    private void RemoveCg_Click(object s, RoutedEventArgs e)
    {
        var selected = CgFilesList.SelectedItem as CgListItem;
        if (selected != null)
        {
            CgFiles.Remove(selected);
            CgStatusText.Text = "CG rimosso dalla lista (il file resta sul disco).";
        }
    }

    /// <summary>
    /// Any exception from the converter, such as an unknown colour name or a malformed hex string,
    /// returns the fallback colour instead.
    /// </summary>
    private static Color ParseBrushColor(string value, Color fallback)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(value);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// The text colour follows IsDark, so labels stay readable: white on dark backgrounds and black
    /// on light ones.
    /// </summary>
    private static void SetButtonColor(Button button, Color color)
    {
        button.Background = new SolidColorBrush(color);
        button.Foreground = new SolidColorBrush(IsDark(color) ? Colors.White : Colors.Black);
    }
    /// <summary>
    /// Mouse capture keeps move and up events coming while the pointer leaves the overlay;
    /// StopPreviewTitleMotion runs before dragging starts.
    /// </summary>
    private void PreviewTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _previewTitleDragging = true;
        _previewDragStart = e.GetPosition(PreviewGraphicsCanvas);
        PreviewTitleOverlay.CaptureMouse();
        StopPreviewTitleMotion();
        e.Handled = true;
    }
    private void PreviewTitle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_previewTitleDragging)
            return;

        // The start point moves to the current point on every event, so each move adds only the
        // change since the previous event.
        var p = e.GetPosition(PreviewGraphicsCanvas);
        var dx = p.X - _previewDragStart.X;
        var dy = p.Y - _previewDragStart.Y;

        _previewTitleX += dx;
        _previewTitleY += dy;
        _previewDragStart = p;

        // The largest offset that keeps the overlay fully on the canvas; if the overlay is larger
        // than the canvas, this is 0 and the title is pinned at the top-left corner.
        var maxX = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewTitleOverlay.ActualWidth);
        var maxY = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewTitleOverlay.ActualHeight);

        _previewTitleX = Math.Max(0, Math.Min(_previewTitleX, maxX));
        _previewTitleY = Math.Max(0, Math.Min(_previewTitleY, maxY));

        ApplyPreviewTitlePosition(true);
        // Example: canvas width 1920 and overlay width 400 give maxX 1520, so X 760 stores 0.5.
        // When there is no room (maxX 0), the fraction defaults to centred.
        _titleX = maxX > 0 ? _previewTitleX / maxX : 0.5;
        _titleY = maxY > 0 ? _previewTitleY / maxY : 0.5;
    }

    private void PreviewTitle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _previewTitleDragging = false;
        PreviewTitleOverlay.ReleaseMouseCapture();
    }

    private void PreviewLogo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // In pick mode a click samples a colour instead of dragging. Pick mode ends only when the
        // click lands on the drawn image; clicks in the empty margin keep pick mode on and start
        // no drag.
        if (_logoPickColorMode)
        {
            if (TryPickLogoColor(e.GetPosition(PreviewLogoImage)))
            {
                _logoPickColorMode = false;
                ResetLogoPickButton();
                e.Handled = true;
            }

            return;
        }

        _previewLogoDragging = true;
        _previewDragStart = e.GetPosition(PreviewGraphicsCanvas);
        PreviewLogoImage.CaptureMouse();
        e.Handled = true;
    }

    private void PreviewLogo_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_previewLogoDragging)
            return;

        var p = e.GetPosition(PreviewGraphicsCanvas);
        // Unlike the title, the logo's pixel position is read back from the Canvas attached
        // properties, not from a field.
        var left = Canvas.GetLeft(PreviewLogoImage);
        var top = Canvas.GetTop(PreviewLogoImage);

        left += p.X - _previewDragStart.X;
        top += p.Y - _previewDragStart.Y;
        _previewDragStart = p;

        var maxX = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewLogoImage.ActualWidth);
        var maxY = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewLogoImage.ActualHeight);

        left = Math.Max(0, Math.Min(left, maxX));
        top = Math.Max(0, Math.Min(top, maxY));

        Canvas.SetLeft(PreviewLogoImage, left);
        Canvas.SetTop(PreviewLogoImage, top);

        // The fractions are what ApplyPreviewLogoPosition uses later to rebuild the pixel
        // position.
        _logoX = maxX > 0 ? left / maxX : 0.5;
        _logoY = maxY > 0 ? top / maxY : 0.5;
    }

    private void PreviewLogo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _previewLogoDragging = false;
        PreviewLogoImage.ReleaseMouseCapture();
    }
    /// <summary>
    /// Re-places every visible overlay. Fixed ("Fisso") title and RSS go back to their stored
    /// fractional spot; other modes are handed to the motion positioning. Hidden overlays are
    /// skipped.
    /// </summary>
    private void ApplyPreviewGraphicPositions()
    {
        if (PreviewTitleOverlay.Visibility == Visibility.Visible)
        {
            if (_previewTitleMode == "Fisso")
            {
                SetPreviewTitleToNormalizedPosition();
                ApplyPreviewTitlePosition(true);
            }
            else
            {
                PositionPreviewTitleMotion();
            }
        }

        if (PreviewLogoImage.Visibility == Visibility.Visible)
        {
            ApplyPreviewLogoPosition();
        }

        if (PreviewRssOverlay.Visibility == Visibility.Visible)
        {
            if (_previewRssMode == "Fisso")
            {
                SetPreviewRssToNormalizedPosition();
                ApplyPreviewRssPosition(true);
            }
            else
            {
                PositionPreviewRssMotion();
            }
        }
    }
    private void ApplyPreviewTitlePosition(bool normal)
    {
        if (PreviewTitleOverlay.Visibility != Visibility.Visible)
            return;

        // Measuring with unlimited space sets DesiredSize even before a layout pass, and that size
        // is used for clamping instead of ActualWidth.
        PreviewTitleOverlay.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

        if (normal)
        {
            var maxX = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewTitleOverlay.DesiredSize.Width);
            var maxY = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewTitleOverlay.DesiredSize.Height);

            _previewTitleX = Math.Max(0, Math.Min(_previewTitleX, maxX));
            _previewTitleY = Math.Max(0, Math.Min(_previewTitleY, maxY));

            Canvas.SetLeft(PreviewTitleOverlay, _previewTitleX);
            Canvas.SetTop(PreviewTitleOverlay, _previewTitleY);
            return;
        }

        // With normal set to false, clamping is skipped and placement is handed entirely to the
        // motion positioning.
        PositionPreviewTitleMotion();
    }
    private void ApplyPreviewLogoPosition()
    {
        if (PreviewLogoImage.Visibility != Visibility.Visible)
            return;

        // Usa la larghezza impostata del logo, non quella misurata adesso.
        var logoW = PreviewLogoImage.Width;
        var logoH = PreviewLogoImage.Height;

        // Left = _logoX × (canvas width − logo width). Example: canvas 1920, logo 300, _logoX 1
        // gives left 1620, with the right edge flush.
        var maxX = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - logoW);
        var maxY = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - logoH);

        // The fractions are clamped to 0–1 and written back, so an out-of-range stored value is
        // corrected for good.
        _logoX = Math.Max(0, Math.Min(_logoX, 1));
        _logoY = Math.Max(0, Math.Min(_logoY, 1));

        Canvas.SetLeft(PreviewLogoImage, _logoX * maxX);
        Canvas.SetTop(PreviewLogoImage, _logoY * maxY);
    }
    /// <summary>
    /// Keying always starts again from _logoOriginalSource, so tolerance changes never stack on a
    /// bitmap that was already keyed.
    /// </summary>
    private void ApplyPreviewLogoAppearance()
    {
        if (!IsInitialized || _logoOriginalSource == null)
            return;

        if (!_previewLogoVisible)
            return;

        if (_logoKeyReapplyGuard)
            return;

        // While the flag is set, nested calls return at once; finally clears it even if keying
        // throws.
        _logoKeyReapplyGuard = true;
        try
        {
            var source = _logoOriginalSource;

            if (SelectedLogoKeyMode() == "Key colore")
            {
                source = MakeColorTransparent(
                    source,
                    SelectedLogoKeyColor(),
                    LogoKeyToleranceSlider.Value,
                    LogoKeySoftnessSlider.Value
                );
            }

            PreviewLogoImage.Source = source;
            PreviewLogoImage.Visibility = Visibility.Visible;
        }
        finally
        {
            _logoKeyReapplyGuard = false;
        }

        // The slider values are shown as whole percentages.
        LogoKeyToleranceText.Text = $"{LogoKeyToleranceSlider.Value:0}%";

        LogoKeySoftnessText.Text = $"{LogoKeySoftnessSlider.Value:0}%";

        UpdateLogoKeyUi();
        // Called last, because it needs the logo to be visible to place it.
        ApplyPreviewLogoPosition();
    }
    /// <summary>
    /// Maps a click on the Image control to a source pixel, assuming the bitmap is scaled evenly
    /// and centred. Example: control 300×200 with a bitmap 600×200 gives scale 0.5, a drawn size of
    /// 300×100 and offsetY 50. A click at (150,100) then maps to source pixel (300,100).
    /// </summary>
    private bool TryPickLogoColor(System.Windows.Point imagePoint)
    {
        if (_logoOriginalSource == null || PreviewLogoImage.ActualWidth <= 0 || PreviewLogoImage.ActualHeight <= 0)
            return false;

        var bitmap = new FormatConvertedBitmap(_logoOriginalSource, PixelFormats.Bgra32, null, 0);
        var bitmapW = (double)bitmap.PixelWidth;
        var bitmapH = (double)bitmap.PixelHeight;

        var scale = Math.Min(PreviewLogoImage.ActualWidth / bitmapW, PreviewLogoImage.ActualHeight / bitmapH);
        var renderedW = bitmapW * scale;
        var renderedH = bitmapH * scale;
        var offsetX = (PreviewLogoImage.ActualWidth - renderedW) / 2.0;
        var offsetY = (PreviewLogoImage.ActualHeight - renderedH) / 2.0;

        var sourceX = (imagePoint.X - offsetX) / scale;
        var sourceY = (imagePoint.Y - offsetY) / scale;
        // Clicks in the empty bands around the drawn image fall outside the bitmap and return
        // false.
        if (sourceX < 0 || sourceY < 0 || sourceX >= bitmapW || sourceY >= bitmapH)
            return false;

        // Flooring and clamping keep the pixel index inside the bitmap even for fractional points
        // on the far edge.
        var px = Math.Max(0, Math.Min(bitmap.PixelWidth - 1, (int)Math.Floor(sourceX)));
        var py = Math.Max(0, Math.Min(bitmap.PixelHeight - 1, (int)Math.Floor(sourceY)));
        var pixel = new byte[4];
        bitmap.CopyPixels(new System.Windows.Int32Rect(px, py, 1, 1), pixel, 4, 0);

        // Bgra32 stores bytes as blue, green, red, alpha, so the indices are read in reverse.
        var color = Color.FromArgb(pixel[3], pixel[2], pixel[1], pixel[0]);
        LogoKeyColorButton.Background = new SolidColorBrush(color);
        LogoKeyColorButton.Foreground = new SolidColorBrush(IsDark(color) ? Colors.White : Colors.Black);
        // The button takes the sampled colour, the mode combo is set to index 1, and the
        // appearance is rebuilt from the original source.
        LogoKeyModeCombo.SelectedIndex = 1;
        ApplyPreviewLogoAppearance();
        return true;
    }

    private void ResetLogoPickButton()
    {
        LogoPickColorButton.Content = "PRELEVA DAL LOGO";
        LogoPickColorButton.ClearValue(Control.BackgroundProperty);
        LogoPickColorButton.ClearValue(Control.ForegroundProperty);
    }
    private void ApplyPreviewLogoSize()
    {
        if (!IsInitialized)
            return;

        // The height is fixed at about two-thirds of the width; size 300 gives height ≈ 200. The
        // position is then recomputed, because the room left on the canvas depends on the size.
        PreviewLogoImage.Width = LogoSize();
        PreviewLogoImage.Height = LogoSize() * 0.6667;
        ApplyPreviewLogoPosition();
    }
    private void ApplyPreviewGraphicsVisibility()
    {
        PreviewTitleOverlay.Visibility = _previewTitleVisible ? Visibility.Visible : Visibility.Collapsed;
        // The logo is shown only when it is enabled and an image source exists.
        PreviewLogoImage.Visibility =
            _previewLogoVisible && PreviewLogoImage.Source != null
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (_previewTitleVisible)
        {
            ApplyTitleLive(false);
        }

        ApplyPreviewGraphicPositions();
    }
    private void RefreshTimeline()
    {
        PlaylistView.Items.Refresh();
    }

    /// <summary>
    /// Index 0 maps near the left edge, 2 near the right edge, and anything else to the centre.
    /// </summary>
    private static double HorizontalValue(int index)
    {
        return index switch
        {
            0 => 0.02,
            2 => 0.98,
            _ => 0.5
        };
    }

    /// <summary>
    /// Unlike the horizontal mapping, the bottom choice stops at 0.82 instead of 0.98.
    /// </summary>
    private static double VerticalValue(int index)
    {
        return index switch
        {
            0 => 0.02,
            2 => 0.82,
            _ => 0.5
        };
    }

    /// <summary>
    /// Converts between WPF and WinForms colour types. The dialog opens on the button's current
    /// colour, or white if the background is not a solid brush. Cancelling leaves the button
    /// unchanged.
    /// </summary>
    private static void ChooseColorForButton(Button button)
    {
        var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AllowFullOpen = true
        };

        var current = GetButtonColor(button, Colors.White);
        dialog.Color = System.Drawing.Color.FromArgb(current.A, current.R, current.G, current.B);

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            var c = System.Windows.Media.Color.FromArgb(
                dialog.Color.A,
                dialog.Color.R,
                dialog.Color.G,
                dialog.Color.B
            );

            button.Background = new SolidColorBrush(c);
            button.Foreground = new SolidColorBrush(IsDark(c) ? Colors.White : Colors.Black);
        }
    }
    private static Color GetButtonColor(System.Windows.Controls.Button button, Color fallback)
    {
        if (button.Background is SolidColorBrush brush)
            return brush.Color;

        return fallback;
    }

    private static bool IsDark(Color c)
    {
        // Weighted luminance (0.299 R, 0.587 G, 0.114 B) below 140. Pure red gives 76.2, which is
        // dark; pure green gives 149.7, which is light.
        return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) < 140;
    }

    internal static string ColorToHex(Color c)
    {
        // Alpha is dropped; the output is #RRGGBB in upper-case hex.
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    /// <summary>
    /// Returns a new bitmap and leaves the source as it is. Each pixel's RGB distance to the key
    /// colour is scaled to 0–1. Pixels within the tolerance become fully transparent, pixels in the
    /// softness band get their alpha scaled linearly, and pixels beyond that are unchanged.
    /// </summary>
    internal static BitmapSource MakeColorTransparent(
        BitmapSource source,
        Color keyColor,
        double tolerancePercent,
        double softnessPercent)
    {
        var bitmap = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        int bytesPerPixel = 4;
        int stride = bitmap.PixelWidth * bytesPerPixel;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);

        var tolerance = Math.Max(0, Math.Min(1, tolerancePercent / 100.0));
        var softness = Math.Max(0, Math.Min(1, softnessPercent / 100.0));
        // The soft band is never narrower than 0.0001, and its end is capped at 1.
        var softEnd = Math.Min(1, tolerance + Math.Max(0.0001, softness));

        var targetR = keyColor.R;
        var targetG = keyColor.G;
        var targetB = keyColor.B;

        for (int i = 0; i < pixels.Length; i += bytesPerPixel)
        {
            var b = pixels[i];
            var g = pixels[i + 1];
            var r = pixels[i + 2];

            var dr = r - targetR;
            var dg = g - targetG;
            var db = b - targetB;
            // The distance is divided by the largest possible RGB distance, √(3·255²) ≈ 441.7.
            // Example: key (0,255,0) and pixel (0,200,0) give 55/441.7 ≈ 0.125. With tolerance 10%
            // and softness 20%, softEnd is 0.3, the factor is 0.125, and alpha goes from 255 to
            // 32.
            var distance = Math.Sqrt(dr * dr + dg * dg + db * db) / Math.Sqrt(255.0 * 255.0 * 3.0);

            var originalAlpha = pixels[i + 3];

            if (distance <= tolerance)
            {
                // Only alpha changes; the RGB bytes are kept.
                pixels[i + 3] = 0;
            }
            else if (softness > 0 && distance < softEnd)
            {
                var factor = (distance - tolerance) / Math.Max(0.0001, (softEnd - tolerance));
                factor = Math.Max(0, Math.Min(1, factor));
                pixels[i + 3] = (byte)Math.Round(originalAlpha * factor);
            }
        }

        // The new bitmap keeps the DPI of the converted source and the same Bgra32 stride as the
        // pixel buffer.
        var result = new WriteableBitmap(
            bitmap.PixelWidth,
            bitmap.PixelHeight,
            bitmap.DpiX,
            bitmap.DpiY,
            PixelFormats.Bgra32,
            null);

        result.WritePixels(
            new System.Windows.Int32Rect(0, 0, result.PixelWidth, result.PixelHeight),
            pixels,
            stride,
            0);

        return result;
    }

    private static double Clamp(double value)
    {
        return Math.Max(0, Math.Min(1, value));
    }
}
