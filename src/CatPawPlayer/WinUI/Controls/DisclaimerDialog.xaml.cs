/*
 * Shows a disclaimer in a ContentDialog whose behaviour is chosen once, at construction. In update
 * mode the accept button stays disabled while a one-second DispatcherTimer counts down from 180,
 * and its label shows the seconds left. Accepting sets HasAgreed and declining exits the
 * application. Otherwise the dialog only offers a close option for reviewing the text, with no
 * timer and no button handlers.
 */
using System;
using App.Configuration;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Microsoft.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using CatPawPlayer.WinUI.Services;
using CatPawPlayer.WinUI.Models;
using System.Net.Http;

namespace CatPawPlayer.WinUI.Controls
{
    public sealed partial class DisclaimerDialog : ContentDialog
    {
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Seconds left before accept unlocks; at one tick per second, 180 is three minutes.
        /// </summary>
        private int _countdown = 180;
        private readonly bool _isUpdateMode;

        /// <summary>
        /// Only the accept handler sets this, so it stays false outside update mode or when the
        /// dialog is dismissed any other way.
        /// </summary>
        public bool HasAgreed { get; private set; } = false;

        public DisclaimerDialog(bool isUpdateMode = false)
        {
            InitializeComponent();
            _isUpdateMode = isUpdateMode;
            SilentCopyrightText.Text = LocalizationService.T("Site_Settings_Silent_NoResp_Desc");

            if (_isUpdateMode)
            {
                IsPrimaryButtonEnabled = false;
                PrimaryButtonText = $"{LocalizationService.T("Dialog_Disclaimer_I_Accept")} ({_countdown})";
                CloseButtonText = LocalizationService.T("Dialog_Disclaimer_Nope");
                UpdateWarningPanel.Visibility = Visibility.Visible;

                // The timer exists only in update mode, which is why every later use of it is
                // null-conditional.
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
                _timer.Tick += OnTimerTick;
                _timer.Start();

                PrimaryButtonClick += OnAcceptClick;
                CloseButtonClick += OnRejectClick;
            }
            else
            {
                IsPrimaryButtonEnabled = false;
                PrimaryButtonText = LocalizationService.T("Dialog_Close");
                CloseButtonText = LocalizationService.T("Dialog_Disclaimer_Review_Close");
                UpdateWarningPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void OnTimerTick(object? sender, object? e)
        {
            // The decrement comes before the check, so the label reads 179, 178 … 1, and the tick
            // that reaches 0 switches to the final state instead of showing (0).
            _countdown--;
            if (_countdown > 0)
            {
                PrimaryButtonText = $"{LocalizationService.T("Dialog_Disclaimer_I_Accept")} ({_countdown})";
            }
            else
            {
                _timer?.Stop();
                PrimaryButtonText = LocalizationService.T("Dialog_Disclaimer_I_Accept");
                IsPrimaryButtonEnabled = true;
                CountdownProgressRing.IsIndeterminate = false;
                CountdownProgressRing.Visibility = Visibility.Collapsed;
                UpdateRecordedText.Text = LocalizationService.T("Dialog_Disclaimer_Update_Ready");
            }
        }

        private void OnAcceptClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            HasAgreed = true;
            _timer?.Stop();
        }

        private void OnRejectClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            _timer?.Stop();
            // Declining ends the whole application, not just this dialog.
            Microsoft.UI.Xaml.Application.Current.Exit();
        }
    }
}
