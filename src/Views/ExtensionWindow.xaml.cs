/*
 * Shows live text in a two-panel overlay window. Callers push speaker lines through UpdateTopText
 * and UpdateBottomText from any thread. Each update is queued on the window's dispatcher and
 * merged into that panel's state, which holds committed text plus one pending draft per speaker,
 * and then the panel is redrawn. Font size and background opacity are read from the "CallMeeting"
 * settings when the window is built and are written back whenever a slider moves.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ZenvoVo.UI.Models;

namespace ZenvoVo.UI.Views
{
    public partial class ExtensionWindow : Window
    {
        /// <summary>
        /// Committed lines for the top panel. Text is only ever appended, and each entry ends in a
        /// newline.
        /// </summary>
        private string _finalTopText = "";
        private string _finalBottomText = "";
        /// <summary>
        /// Holds at most one draft line per speaker. A non-final update replaces it, and the
        /// speaker's final update removes it.
        /// </summary>
        private Dictionary<string, string> _intermediateTop = new Dictionary<string, string>();
        private Dictionary<string, string> _intermediateBottom = new Dictionary<string, string>();
        /// <summary>
        /// The same settings key is used for loading and for saving.
        /// </summary>
        private string _currentMode = "CallMeeting";
        /// <summary>
        /// Setting the slider values in LoadSettings can raise ValueChanged, which calls
        /// SaveSettings. This flag is set only after loading, so those events do not write settings
        /// back while they are still being read.
        /// </summary>
        private bool _isLoaded = false;

        public ExtensionWindow()
        {
            this.InitializeComponent();
            LoadSettings();
            _isLoaded = true;
        }

        private void LoadSettings()
        {
            var settings = SettingsService.GetSettings(_currentMode);
            FontSizeSlider.Value = settings.ExtensionFontSize;
            OpacitySlider.Value = settings.ExtensionOpacity;
            // A ValueChanged event fires only if the stored value differs from the slider's
            // current value, so these calls apply the values even when no event is raised.
            UpdateFontSize(settings.ExtensionFontSize);
            UpdateOpacity(settings.ExtensionOpacity);
        }

        private void SaveSettings()
        {
            if (!_isLoaded) return;
            // The stored settings are re-read before the two fields change, so other values saved
            // for this mode are kept.
            var settings = SettingsService.GetSettings(_currentMode);
            settings.ExtensionFontSize = FontSizeSlider.Value;
            settings.ExtensionOpacity = OpacitySlider.Value;
            SettingsService.SaveSettings(_currentMode, settings);
        }

        private void UpdateFontSize(double size)
        {
            // NaN or a size below 10 falls back to 24, and sizes above 100 are capped. The bottom
            // panel uses 80% of the size, and line heights are 1.4 times the font size. For
            // example, 30 gives top 30/42 and bottom 24/33.6.
            if (double.IsNaN(size) || size < 10) size = 24;
            if (size > 100) size = 100;
            TopTextBlock.FontSize = size;
            BottomTextBlock.FontSize = size * 0.8;
            TopTextBlock.LineHeight = size * 1.4;
            BottomTextBlock.LineHeight = size * 0.8 * 1.4;
        }

        private void UpdateOpacity(double opacity)
        {
            // NaN or a value below 0.1 falls back to 0.85, and the result is capped at 1. Alpha is
            // 255 × opacity truncated, so 0.85 gives 216. Only the background brush changes.
            if (double.IsNaN(opacity) || opacity < 0.1) opacity = 0.85;
            if (opacity > 1.0) opacity = 1.0;
            var color = System.Windows.Media.Color.FromArgb((byte)(255 * opacity), 30, 30, 30);
            MainBorder.Background = new System.Windows.Media.SolidColorBrush(color);
        }

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            ControlPanel.Visibility = Visibility.Visible;
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            ControlPanel.Visibility = Visibility.Collapsed;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A single press starts a drag only while the left button is still down, because
            // DragMove throws otherwise.
            if (e.ClickCount == 2) // Double click to maximize
            {
                ToggleMaximize();
            }
            else if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void ToggleMaximize()
        {
            // A maximized window drops the rounded corners and the outer border, and restoring the
            // window puts both back.
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                MaximizeButton.Content = "□"; // Reverting back to maximize icon
                MainBorder.CornerRadius = new CornerRadius(8); // Rounded corners for normal state
                MainBorder.BorderThickness = new Thickness(1); // Re-add outer border for normal window
            }
            else
            {
                this.WindowState = WindowState.Maximized;
                MaximizeButton.Content = "❐"; // Restore icon for maximized window (conventional)
                MainBorder.CornerRadius = new CornerRadius(0); // No rounded corners when maximized
                MainBorder.BorderThickness = new Thickness(0); // No outer border when maximized
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void FontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Each value change is applied and saved at once, so dragging a slider writes the
            // settings many times.
            UpdateFontSize(e.NewValue);
            SaveSettings();
        }

        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateOpacity(e.NewValue);
            SaveSettings();
        }

        public void UpdateTopText(string speaker, string text, bool isFinal)
        {
            // The work is queued so that fields and controls are touched only on the UI thread. A
            // final update clears the speaker's draft and commits the text if it is not blank. For
            // example, a draft "[A]: hel" followed by a final "hello" leaves "[A]: hello\n"
            // committed and no draft. A blank non-final update only removes the draft.
            this.Dispatcher.InvokeAsync(() => {
                if (isFinal)
                {
                    _intermediateTop.Remove(speaker);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        _finalTopText += $"[{speaker}]: {text}\n";
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(text))
                        _intermediateTop[speaker] = $"[{speaker}]: {text}";
                    else
                        _intermediateTop.Remove(speaker);
                }
                RenderTopText();
            });
        }

        private void RenderTopText()
        {
            // The whole text is rebuilt on every update: committed lines first, then the drafts in
            // dictionary order. The view then scrolls to the end.
            var displayText = _finalTopText;
            foreach (var draftLine in _intermediateTop.Values)
            {
                displayText += draftLine + "\n";
            }
            TopTextBlock.Text = displayText;
            TopScrollViewer.ScrollToBottom();
        }

        public void UpdateBottomText(string speaker, string text, bool isFinal)
        {
            // Works the same way as UpdateTopText, but uses the bottom panel's own state.
            this.Dispatcher.InvokeAsync(() => {
                if (isFinal)
                {
                    _intermediateBottom.Remove(speaker);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        _finalBottomText += $"[{speaker}]: {text}\n";
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(text))
                        _intermediateBottom[speaker] = $"[{speaker}]: {text}";
                    else
                        _intermediateBottom.Remove(speaker);
                }
                RenderBottomText();
            });
        }

        private void RenderBottomText()
        {
            var displayText = _finalBottomText;
            foreach (var draftLine in _intermediateBottom.Values)
            {
                displayText += draftLine + "\n";
            }
            BottomTextBlock.Text = displayText;
            BottomScrollViewer.ScrollToBottom();
        }
    }
}
