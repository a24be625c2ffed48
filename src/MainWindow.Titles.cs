/*
 * Builds the preview and on-air state of a title, an RSS title line and a logo from the panel's
 * combos, text boxes, sliders and colour buttons, and also opens the playlist and RSS editors and
 * runs the preview transport. Title and RSS overlays sit on PreviewGraphicsCanvas and are placed
 * from normalized fractions (_titleX/_titleY, _rssTitleX/_rssTitleY, 0 = left/top, 1 =
 * right/bottom of the free space) or, in "Crawl" and "Scroll" modes, from a pixel coordinate kept
 * in _previewTitleX/_previewTitleY or _previewRssX/_previewRssY. Show handlers call EnsureOutput
 * before using _output, while hide handlers use _output?. so they also work when no output exists
 * yet. ApplyRssLive does nothing until _previewRssVisible is true.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using Point = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace SeldaNex
{
    public partial class MainWindow
    {

        private void PositionPreviewTitleMotion()
        {
            // Measuring with unbounded space makes DesiredSize the overlay's natural size, which
            // the lines below subtract from the canvas size to get the free room.
            PreviewTitleOverlay.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = PreviewGraphicsCanvas.ActualWidth;
            double height = PreviewGraphicsCanvas.ActualHeight;
            // Only "Crawl" and "Scroll" are placed here; any other mode leaves the overlay where
            // it is. In Crawl the left edge is the moving value and the top is _titleY of the free
            // height, e.g. canvas 1080, overlay 80, _titleY 0.9 gives top 900.
            if (_previewTitleMode == "Crawl")
            {
                Canvas.SetLeft(PreviewTitleOverlay, _previewTitleX);
                Canvas.SetTop(PreviewTitleOverlay, _titleY * Math.Max(0, height - PreviewTitleOverlay.DesiredSize.Height));
            }
            else if (_previewTitleMode == "Scroll")
            {
                // Scroll swaps the axes: the horizontal spot is the fixed fraction of the free
                // width and the vertical one is the moving value.
                Canvas.SetLeft(PreviewTitleOverlay, _titleX * Math.Max(0, width - PreviewTitleOverlay.DesiredSize.Width));
                Canvas.SetTop(PreviewTitleOverlay, _previewTitleY);
            }
        }

        private void RssTitleTextColor_Click(object s, RoutedEventArgs e)
        {
            // The colour is chosen first so ApplyRssLive reads the new button colour; false keeps
            // the ticker's current motion position.
            ChooseColorForButton(RssTitleTextColorButton);
            ApplyRssLive(false);
        }

        private void RssTitleBorderColor_Click(object s, RoutedEventArgs e)
        {
            ChooseColorForButton(RssTitleBorderColorButton);
            ApplyRssLive(false);
        }

        private string SelectedRssTitleFont()
        {
            var item = RssTitleFontCombo.SelectedItem as ComboBoxItem;
            // Falls back to "Arial" when no item is selected or its content is null.
            return item?.Content?.ToString() ?? "Arial";
        }

        private string SelectedRssTitleMode()
        {
            var item = RssTitleModeCombo.SelectedItem as ComboBoxItem;
            return item?.Content?.ToString() ?? "Crawl";
        }

        private string SelectedRssTitleBorderStyle()
        {
            var item = RssTitleBorderStyleCombo.SelectedItem as ComboBoxItem;
            return item?.Content?.ToString() ?? "Solo bordo";
        }

        private bool SelectedRssTitleRepeat()
        {
            var item = RssTitleRepeatCombo.SelectedItem as ComboBoxItem;
            // Only an item whose content is exactly "Ripetizione" means repeat; no selection gives
            // false.
            return item?.Content?.ToString() == "Ripetizione";
        }

        /// <summary>
        /// Always returns true. Text that does not parse gives 42, and the result is clamped to
        /// 10..200: "250" becomes 200, "5" becomes 10 and "abc" becomes 42.
        /// </summary>
        private bool TryGetRssTitleSize(out double size)
        {
            size = 42;
            if (!double.TryParse(RssTitleSizeInput.Text, out size)) size = 42;
            size = Math.Max(10, Math.Min(200, size));
            return true;
        }

        private List<FormattedTextRun> BuildRssRuns(string text)
        {
            TryGetRssTitleSize(out double size);
            // One run carries the whole text with a single font, size, colour and bold/underline
            // state; a null text becomes an empty run.
            return new List<FormattedTextRun>
            {
                new FormattedTextRun
                {
                    Text = text ?? "",
                    FontFamily = SelectedRssTitleFont(),
                    FontSize = size,
                    Foreground = GetButtonColor(RssTitleTextColorButton, Colors.White),
                    Bold = RssTitleBoldCheck.IsChecked == true,
                    Underline = RssTitleUnderlineCheck.IsChecked == true
                }
            };
        }

        private DropShadowEffect CreateRssShadowEffect()
        {
            // Returning null when the shadow box is unchecked lets the caller assign it to Effect
            // and so remove any earlier shadow.
            if (RssTitleShadowEnabledCheck.IsChecked != true) return null;
            return new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = RssTitleShadowSizeSlider.Value,
                ShadowDepth = RssTitleShadowDepthSlider.Value,
                Direction = 315,
                Opacity = RssTitleShadowOpacitySlider.Value / 100.0,
                RenderingBias = RenderingBias.Quality
            };
        }

        private void ApplyRssLive(bool restartMotion = false)
        {
            // Nothing is applied before the window is initialized or while the RSS preview is
            // hidden, so settings changed then take effect on the next call after it is shown.
            if (!IsInitialized || !_previewRssVisible) return;
            string text = RssTitleInput.Text ?? "";
            // Blank text only collapses the overlay and returns before the mode fields are
            // updated, so the old mode is still the baseline for change detection next time.
            if (string.IsNullOrWhiteSpace(text))
            {
                PreviewRssOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            // The previous mode and repeat flag are kept so a change in either restarts the
            // motion, as if restartMotion were true.
            string oldMode = _previewRssMode;
            bool oldRepeat = _previewRssRepeat;
            _previewRssMode = SelectedRssTitleMode();
            _previewRssRepeat = SelectedRssTitleRepeat();
            _previewRssSpeed = RssTitleSpeedSlider.Value;
            bool modeChanged = _previewRssMode != oldMode || _previewRssRepeat != oldRepeat;

            // The runs fill the text element, and the same font, size, weight, colour, underline
            // and shadow are then also set on the element itself.
            RenderRuns(PreviewRssText, BuildRssRuns(text));
            TryGetRssTitleSize(out double size);
            PreviewRssText.FontFamily = new FontFamily(SelectedRssTitleFont());
            PreviewRssText.FontSize = size;
            PreviewRssText.FontWeight = RssTitleBoldCheck.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
            PreviewRssText.Foreground = new SolidColorBrush(GetButtonColor(RssTitleTextColorButton, Colors.White));
            ApplyTextUnderline(PreviewRssText, RssTitleUnderlineCheck.IsChecked == true);
            PreviewRssText.Effect = CreateRssShadowEffect();

            var border = GetButtonColor(RssTitleBorderColorButton, Colors.Black);
            string style = SelectedRssTitleBorderStyle();
            PreviewRssOverlay.BorderBrush = new SolidColorBrush(border);
            // "Nessuno" gives no border and every other style a 3-pixel one; only "Pieno" fills
            // the background with the border colour, others stay transparent.
            PreviewRssOverlay.BorderThickness = style == "Nessuno" ? new Thickness(0) : new Thickness(3);
            PreviewRssOverlay.Background = style == "Pieno" ? new SolidColorBrush(border) : Brushes.Transparent;
            PreviewRssOverlay.Visibility = Visibility.Visible;
            // Measured again after all style changes so the DesiredSize used for positioning below
            // matches the new font and border.
            PreviewRssOverlay.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            if (modeChanged || restartMotion)
            {
                // On restart Crawl starts 10 pixels past the right edge (canvas 1920 wide gives X
                // 1930) and Scroll 10 pixels below the bottom; any other mode takes the pixel spot
                // from the stored fractions.
                if (_previewRssMode == "Crawl") _previewRssX = PreviewGraphicsCanvas.ActualWidth + 10;
                else if (_previewRssMode == "Scroll") _previewRssY = PreviewGraphicsCanvas.ActualHeight + 10;
                else SetPreviewRssToNormalizedPosition();
            }

            // "Fisso" is placed once, clamped to the canvas; moving modes are placed at their
            // current coordinate and the motion timer is started.
            if (_previewRssMode == "Fisso")
            {
                ApplyPreviewRssPosition(normal: true);
            }
            else
            {
                PositionPreviewRssMotion();
                _previewMotionTimer.Start();
            }
        }

        /// <summary>
        /// Converts the fractions into pixels inside the free room. Canvas 1920 wide, overlay 400
        /// wide and _rssTitleX 0.5 give maxW 1520 and X 760; an overlay wider than the canvas gives
        /// maxW 0 and X 0.
        /// </summary>
        private void SetPreviewRssToNormalizedPosition()
        {
            double maxW = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewRssOverlay.DesiredSize.Width);
            double maxH = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewRssOverlay.DesiredSize.Height);
            _previewRssX = _rssTitleX * maxW;
            _previewRssY = _rssTitleY * maxH;
        }

        private void ApplyPreviewRssPosition(bool normal)
        {
            // A hidden overlay is skipped because its measured size is not used for placement
            // while collapsed.
            if (PreviewRssOverlay.Visibility != Visibility.Visible) return;
            PreviewRssOverlay.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (normal)
            {
                double maxW = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewRssOverlay.DesiredSize.Width);
                double maxH = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewRssOverlay.DesiredSize.Height);
                // With normal true the stored pixel coordinates are clamped into the canvas and
                // written back, so they stay valid after a size or font change; otherwise
                // placement is left to PositionPreviewRssMotion.
                _previewRssX = Math.Max(0, Math.Min(_previewRssX, maxW));
                _previewRssY = Math.Max(0, Math.Min(_previewRssY, maxH));
                Canvas.SetLeft(PreviewRssOverlay, _previewRssX);
                Canvas.SetTop(PreviewRssOverlay, _previewRssY);
            }
            else
            {
                PositionPreviewRssMotion();
            }
        }

        private void PositionPreviewRssMotion()
        {
            // Same placement rule as PositionPreviewTitleMotion, using the RSS overlay, mode,
            // moving coordinates and _rssTitleX/_rssTitleY.
            if (PreviewRssOverlay.Visibility != Visibility.Visible) return;
            PreviewRssOverlay.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = PreviewGraphicsCanvas.ActualWidth;
            double height = PreviewGraphicsCanvas.ActualHeight;
            if (_previewRssMode == "Crawl")
            {
                Canvas.SetLeft(PreviewRssOverlay, _previewRssX);
                Canvas.SetTop(PreviewRssOverlay, _rssTitleY * Math.Max(0, height - PreviewRssOverlay.DesiredSize.Height));
            }
            else if (_previewRssMode == "Scroll")
            {
                Canvas.SetLeft(PreviewRssOverlay, _rssTitleX * Math.Max(0, width - PreviewRssOverlay.DesiredSize.Width));
                Canvas.SetTop(PreviewRssOverlay, _previewRssY);
            }
        }

        private void ApplyRssPositionPreset()
        {
            // HorizontalValue and VerticalValue turn the combo indices into fractions. The preview
            // is moved only when visible in "Fisso"; moving modes keep their motion coordinate,
            // while _output, when present, always gets the new fractions.
            if (!IsInitialized) return;
            _rssTitleX = HorizontalValue(RssTitlePositionHCombo.SelectedIndex);
            _rssTitleY = VerticalValue(RssTitlePositionVCombo.SelectedIndex);
            if (_previewRssVisible && SelectedRssTitleMode() == "Fisso")
            {
                SetPreviewRssToNormalizedPosition();
                ApplyPreviewRssPosition(normal: true);
            }
            _output?.SetRssTitlePosition(_rssTitleX, _rssTitleY);
        }

        private void PreviewRss_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and button-up events coming to the overlay when the
            // pointer leaves it; Handled stops the press from reaching other handlers up the tree.
            _previewRssDragging = true;
            _previewDragStart = e.GetPosition(PreviewGraphicsCanvas);
            PreviewRssOverlay.CaptureMouse();
            e.Handled = true;
        }

        private void PreviewRss_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_previewRssDragging) return;
            Point p = e.GetPosition(PreviewGraphicsCanvas);
            double x = Canvas.GetLeft(PreviewRssOverlay);
            double y = Canvas.GetTop(PreviewRssOverlay);
            // The overlay moves by the delta since the last event and the start point is then
            // advanced, so each delta is counted once.
            x += p.X - _previewDragStart.X;
            y += p.Y - _previewDragStart.Y;
            _previewDragStart = p;
            // Unlike the positioning methods, the drag uses the rendered ActualWidth/ActualHeight
            // of the overlay to bound it inside the canvas.
            double maxW = Math.Max(0, PreviewGraphicsCanvas.ActualWidth - PreviewRssOverlay.ActualWidth);
            double maxH = Math.Max(0, PreviewGraphicsCanvas.ActualHeight - PreviewRssOverlay.ActualHeight);
            x = Math.Max(0, Math.Min(x, maxW));
            y = Math.Max(0, Math.Min(y, maxH));
            Canvas.SetLeft(PreviewRssOverlay, x);
            Canvas.SetTop(PreviewRssOverlay, y);
            // The pixel spot becomes fractions again, e.g. x 760 with maxW 1520 gives 0.5; with no
            // free room the fraction is 0.5. Pixels and fractions are both stored and the output
            // is updated on every move, so it follows the drag live.
            _rssTitleX = maxW > 0 ? x / maxW : 0.5;
            _rssTitleY = maxH > 0 ? y / maxH : 0.5;
            _previewRssX = x;
            _previewRssY = y;
            _output?.SetRssTitlePosition(_rssTitleX, _rssTitleY);
        }

        private void PreviewRss_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ending the drag releases capture so the overlay stops taking mouse input meant for
            // other elements.
            _previewRssDragging = false;
            PreviewRssOverlay.ReleaseMouseCapture();
        }

        private void HideRss_Click(object s, RoutedEventArgs e)
        {
            // Stops any on-air RSS run before hiding, and clears _previewRssVisible so later
            // ApplyRssLive calls return early.
            StopRssOnAir();
            _output?.HideRssTitle();
            _previewRssVisible = false;
            PreviewRssOverlay.Visibility = Visibility.Collapsed;
        }

        private void ShowTitle_Click(object s, RoutedEventArgs e)
        {
            StopRssOnAir();
            // EnsureOutput must run first because _output is used without a null check below; the
            // on-air RSS text is cleared so the title takes its place.
            EnsureOutput();
            _rssOnAir = false;
            _rssOnAirText = "";
            // Word runs are used only while Word formatting is on and content is loaded; otherwise
            // the manual runs are built from the panel.
            List<FormattedTextRun> runs = _titleUsesWordFormatting && _wordContent != null ? _wordContent.Runs : BuildManualRuns();
            // The alignment comes from the Word content only while Word formatting is on, else
            // centred. Shadow opacity is sent as the raw slider value.
            _output.SetTitle(runs, true, SelectedTitleMode(), SelectedTitleBorderStyle(), ColorToHex(GetButtonColor(TitleBorderColorButton, Colors.Black)), TitleSpeedSlider.Value, _titleX, _titleY, SelectedTitleRepeat(), TitleShadowEnabledCheck.IsChecked == true, TitleShadowSizeSlider.Value, TitleShadowDepthSlider.Value, TitleShadowOpacitySlider.Value, _titleUsesWordFormatting ? _wordContent.Alignment : TextAlignment.Center);
        }

        private void HideTitle_Click(object s, RoutedEventArgs e)
        {
            StopRssOnAir();
            // Hiding sends an empty run list with visible false and neutral style values, but
            // keeps _titleX/_titleY so the position is not lost.
            _output?.SetTitle(new List<FormattedTextRun>(), false, "Fisso", "Nessuno", "#000000", 6, _titleX, _titleY, true, false, 0, 0, 0, TextAlignment.Center);
            _previewTitleVisible = false;
            PreviewTitleOverlay.Visibility = Visibility.Collapsed;
            StopPreviewTitleMotion();
        }

        private void TitleTextColor_Click(object s, RoutedEventArgs e)
        {
            ChooseColorForButton(TitleTextColorButton);
            ApplyTitleLive(false);
        }

        private void TitleBorderColor_Click(object s, RoutedEventArgs e)
        {
            ChooseColorForButton(TitleBorderColorButton);
            ApplyTitleLive(false);
        }

        private void TitleBorderStyle_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // Selection events can fire while the window is still being built, before the other
            // controls exist, hence the IsInitialized guard.
            if (IsInitialized) ApplyTitleLive(false);
        }

        private void TitlePosition_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (!IsInitialized) return;
            // Only the preview is moved here; the output receives the new fractions on the next
            // ShowTitle.
            _titleX = HorizontalValue(TitlePositionHCombo.SelectedIndex);
            _titleY = VerticalValue(TitlePositionVCombo.SelectedIndex);
            if (_previewTitleVisible)
            {
                SetPreviewTitleToNormalizedPosition();
                ApplyPreviewTitlePosition(normal: true);
            }
        }
        private void ImportWord_Click(object s, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Microsoft Word|*.docx" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // ReadDocx runs first, so if it throws, none of the state below changes and the
                // error goes to the message box.
                _wordContent = WordReader.ReadDocx(dlg.FileName);
                _titleUsesWordFormatting = true;
                // The flag is raised only while TitleInput.Text is set and is lowered in finally
                // even if the assignment throws.
                _suppressTitleTextChanged = true;
                try
                {
                    TitleInput.Text = _wordContent.PlainText;
                }
                finally
                {
                    _suppressTitleTextChanged = false;
                }
                WordStatusText.Text = "Word importato: " + Path.GetFileName(dlg.FileName) + " — formattazione mantenuta";
                // The preview is made visible before ApplyTitleLive(true) so the imported text is
                // shown and its motion restarts from the start point.
                _previewTitleVisible = true;
                ApplyTitleLive(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Errore lettura Word: " + ex.Message, "SeldaNex", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UseManualTitle_Click(object s, RoutedEventArgs e)
        {
            // Drops the Word content so ShowTitle falls back to the manual runs.
            _titleUsesWordFormatting = false;
            _wordContent = null;
            WordStatusText.Text = "Titolo manuale";
            ApplyTitleLive(false);
        }

        private string SelectedLogoKeyMode()
        {
            // Returns "Nessuna" when the selected item has no content.
            return ((ComboBoxItem)LogoKeyModeCombo.SelectedItem).Content?.ToString() ?? "Nessuna";
        }

        private double LogoSize()
        {
            return LogoSizeSlider.Value;
        }

        private WpfColor SelectedLogoKeyColor()
        {
            return GetButtonColor(LogoKeyColorButton, Colors.Black);
        }

        private void PreviewLogo_Click(object s, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_logoPath))
            {
                MessageBox.Show("Carica prima un logo.");
                return;
            }
            try
            {
                // The bitmap is loaded again from the absolute path on each preview. The height is
                // two thirds of the width: slider 300 gives 200.01.
                _logoOriginalSource = new BitmapImage(new Uri(_logoPath, UriKind.Absolute));
                PreviewLogoImage.Width = LogoSize();
                PreviewLogoImage.Height = LogoSize() * 0.6667;
                _previewLogoVisible = true;
                PreviewLogoImage.Visibility = Visibility.Visible;
                ApplyPreviewLogoAppearance();
                // The key UI is updated last because the pick button is enabled only once
                // _logoOriginalSource is set.
                ApplyPreviewLogoPosition(); UpdateLogoKeyUi();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Errore caricamento logo: " + ex.Message);
            }
        }

        private void LogoKeySettings_Changed(object s, SelectionChangedEventArgs e)
        {
            if (!IsInitialized) return;
            UpdateLogoKeyUi();
            ApplyPreviewLogoAppearance();
        }

        private void LogoKeySettings_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInitialized) return;
            // The labels show the slider values as whole percentages before the preview is
            // recomputed.
            LogoKeyToleranceText.Text = LogoKeyToleranceSlider.Value.ToString("0") + "%";
            LogoKeySoftnessText.Text = LogoKeySoftnessSlider.Value.ToString("0") + "%";
            ApplyPreviewLogoAppearance();
        }

        private void UpdateLogoKeyUi()
        {
            // Colour, tolerance and softness controls are enabled only in "Key colore"; picking
            // also needs a loaded source image.
            bool keyMode = SelectedLogoKeyMode() == "Key colore";
            LogoKeyColorButton.IsEnabled = keyMode;
            LogoPickColorButton.IsEnabled = keyMode && _logoOriginalSource != null;
            LogoKeyToleranceSlider.IsEnabled = keyMode;
            LogoKeySoftnessSlider.IsEnabled = keyMode;
        }

        private void LogoKeyColor_Click(object s, RoutedEventArgs e)
        {
            ChooseColorForButton(LogoKeyColorButton);
            // Choosing a key colour also switches the mode combo to index 1.
            LogoKeyModeCombo.SelectedIndex = 1;
            ApplyPreviewLogoAppearance();
        }

        private void PickLogoColor_Click(object s, RoutedEventArgs e)
        {
            if (_logoOriginalSource == null && !string.IsNullOrWhiteSpace(_logoPath))
            {
                // A missing source is reloaded from the path; a load failure leaves it null and
                // ends in the message below.
                try { _logoOriginalSource = new BitmapImage(new Uri(_logoPath, UriKind.Absolute)); } catch { }
            }
            if (_logoOriginalSource == null || !_previewLogoVisible)
            {
                MessageBox.Show("Carica e visualizza prima il logo nel PREVIEW.");
                return;
            }
            // Arms pick mode and turns the button gold with a prompt; ResetLogoPickButton puts it
            // back when the logo is hidden.
            _logoPickColorMode = true;
            LogoKeyModeCombo.SelectedIndex = 1;
            LogoPickColorButton.Content = "CLICCA SUL LOGO…";
            LogoPickColorButton.Background = new SolidColorBrush(Colors.Gold);
            LogoPickColorButton.Foreground = new SolidColorBrush(Colors.Black);
        }

        private void LoadLogo_Click(object s, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Logo|*.png;*.jpg;*.jpeg;*.bmp;*.webp" };
            if (dlg.ShowDialog() == true)
            {
                // The preview is shown right after the user confirms a file; cancelling keeps the
                // old path.
                _logoPath = dlg.FileName;
                PreviewLogo_Click(s, e);
            }
        }

        private void LogoSizeSlider_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            ApplyPreviewLogoSize();
        }

        private void LogoPosition_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (!IsInitialized) return;
            _logoX = HorizontalValue(LogoPositionHCombo.SelectedIndex);
            _logoY = VerticalValue(LogoPositionVCombo.SelectedIndex);
            if (_previewLogoVisible)
                ApplyPreviewLogoPosition();
        }

        private void ShowLogo_Click(object s, RoutedEventArgs e)
        {
            // EnsureOutput runs even without a logo, but the logo is sent only when a path is set.
            EnsureOutput();
            if (!string.IsNullOrWhiteSpace(_logoPath))
                _output.SetLogo(_logoPath, true, SelectedLogoKeyMode(), ColorToHex(SelectedLogoKeyColor()), LogoKeyToleranceSlider.Value, LogoKeySoftnessSlider.Value, _logoX, _logoY, LogoSize());
        }

        private void HideLogo_Click(object s, RoutedEventArgs e)
        {
            // Hiding keeps _logoPath so the logo can be shown again, but drops the loaded image
            // and leaves pick mode.
            _output?.SetLogo(_logoPath ?? "", false, "Nessuna", "#000000", 0, 0, _logoX, _logoY, LogoSize());
            _previewLogoVisible = false;
            PreviewLogoImage.Source = null;
            _logoOriginalSource = null;
            PreviewLogoImage.Visibility = Visibility.Collapsed;
            _logoPickColorMode = false;
            ResetLogoPickButton();
            UpdateLogoKeyUi();
        }

        private void OpenPlaylistEditor_Click(object sender, RoutedEventArgs e)
        {
            // Only one editor is kept; a second click brings the open one forward, and Closed
            // clears the field so the next click opens a new one.
            if (_playlistEditor != null)
            {
                _playlistEditor.Activate();
                return;
            }

            _playlistEditor = new PlaylistEditorWindow(Playlist)
            {
                Owner = this
            };
            _playlistEditor.Closed += (_, _) => _playlistEditor = null;
            _playlistEditor.Show();
        }

        private void OpenRssEditor_Click(object sender, RoutedEventArgs e)
        {
            if (_rssEditor != null)
            {
                _rssEditor.Activate();
                return;
            }

            // Besides keeping a single instance, this subscribes to the editor's activation and
            // save events so the main window follows the chosen source.
            _rssEditor = new RssEditorWindow(RssSources)
            {
                Owner = this
            };
            _rssEditor.SourceActivated += RssEditor_SourceActivated;
            _rssEditor.SourcesSaved += RssEditor_SourcesSaved;
            _rssEditor.Closed += (_, _) => _rssEditor = null;
            _rssEditor.Show();
        }

        private void RssEditor_SourceActivated(object sender, RssSourceItem source)
        {
            if (source == null) return;
            // The URL is trimmed before being stored, then the feed is refreshed with true for the
            // new source.
            _activeRssSourceUrl = source.Url.Trim();
            if (RssActiveSourceText != null)
                RssActiveSourceText.Text = source.Name + " — " + source.Url;
            RefreshRssAsync(true);
        }

        private void RssEditor_SourcesSaved(object sender, EventArgs e)
        {
            // An empty list clears the active source. Otherwise the active URL is kept if a saved
            // source still matches it, ignoring case, else the first source becomes active.
            if (RssSources.Count == 0)
            {
                _activeRssSourceUrl = "";
                RssActiveSourceText.Text = "Nessuna sorgente RSS";
                return;
            }
            if (string.IsNullOrWhiteSpace(_activeRssSourceUrl) ||
                !RssSources.Any(x => string.Equals(x.Url, _activeRssSourceUrl, StringComparison.OrdinalIgnoreCase)))
            {
                _activeRssSourceUrl = RssSources[0].Url;
            }
            var active = RssSources.FirstOrDefault(x => string.Equals(x.Url, _activeRssSourceUrl, StringComparison.OrdinalIgnoreCase));
            if (active != null) RssActiveSourceText.Text = active.Name + " — " + active.Url;
        }

        private void PreviewPlay_Click(object sender, RoutedEventArgs e)
        {
            // Every transport button does nothing when no preview video is loaded.
            if (PreviewVideo.Source == null) return;
            PreviewVideo.Play();
            // Preview audio is played separately, so it is restarted at the video's current
            // position to stay in step.
            StartPreviewAudioAt(PreviewVideo.Position);
            PreviewText.Text = "";
        }
        private void PreviewPause_Click(object sender, RoutedEventArgs e)
        {
            if (PreviewVideo.Source == null) return;
            PreviewVideo.Pause();
            _previewAudio.Pause();
        }

        private void PreviewStop_Click(object sender, RoutedEventArgs e)
        {
            if (PreviewVideo.Source == null) return;
            PreviewVideo.Stop();
            _previewAudio.Stop();
            if (_previewItem != null)
            {
                // Stop rewinds to the item's mark-in, with a negative mark treated as 0; the
                // duration shows "00:00" while the video length is unknown.
                PreviewVideo.Position = TimeSpan.FromSeconds(Math.Max(0, _previewItem.MarkInSeconds));
                PreviewSeekSlider.Value = Math.Max(0, _previewItem.MarkInSeconds);
                PreviewTimeText.Text = FormatTimeSpan(PreviewVideo.Position) + " / " + (PreviewVideo.NaturalDuration.HasTimeSpan ? FormatTimeSpan(PreviewVideo.NaturalDuration.TimeSpan) : "00:00");
            }
        }
    }
}
