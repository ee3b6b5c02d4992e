/*
 * Measures drag speed for a fling gesture and opens the settings dialog. A drag calls Reset once,
 * then Sample on each move, then VelocityAt on release to get a signed speed in position units per
 * millisecond. Settings requests close the settings dialog, then open printer settings, page setup
 * for the active template, or the language menu.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Services;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using BelreLia.Controls;
using BelreLia.ViewModels;
using BelreLia.Core;
using BelreLia.Core.Persistence;
using BelreLia.Models;
using BelreLia.Views;
using System;
using System.Runtime.InteropServices;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private struct DragFling
    {
        private double _startPos;
        private double _lastPos;
        private double _startT;
        private double _lastT;
        private double _velocity;
        private bool _hasSegment;
        /// <summary>
        /// When set, every stored or returned velocity is negated.
        /// </summary>
        private bool _flip;
        public void Reset(double pos, bool flipToExpand)
        {
            _flip = flipToExpand;
            _startPos = _lastPos = pos;
            // A zero time means no sample yet, so the next Sample call records the start instead
            // of measuring.
            _startT = _lastT = 0;
            _velocity = 0;
            _hasSegment = false;
        }
        public void Sample(double pos)
        {
            var now = Environment.TickCount64;
            if (_startT == 0) { _startT = _lastT = now; _startPos = _lastPos = pos; return; }
            var dt = now - _lastT;
            // Moves less than 16 ms after the last kept sample are dropped, and position and time
            // stay at that sample, so tiny time steps can't inflate the speed.
            if (dt < 16) return;
            // Moving from 100 to 130 over 20 ms gives 1.5, or -1.5 when flipped.
            var raw = (pos - _lastPos) / dt;
            _velocity = _flip ? -raw : raw;
            _hasSegment = true;
            _lastPos = pos;
            _lastT = now;
        }
        public double VelocityAt(double current)
        {
            var now = Environment.TickCount64;
            if (_startT == 0) return 0;
            // A segment measured within the last 120 ms counts as the release speed; after a
            // longer pause the average over the whole drag is used instead.
            if (_hasSegment && now - _lastT <= 120) return _velocity;
            var elapsed = now - _startT;
            if (elapsed <= 0) return 0;
            var raw = (current - _startPos) / elapsed;
            return _flip ? -raw : raw;
        }
    }

    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (Vm == null)
            return;

        AppBarMoreButton?.Flyout?.Hide();
        var dialog = new SettingsDialog { DataContext = Vm };
        // Each request handler closes the settings dialog first, then acts.
        dialog.LabelSettingsRequested += async (_, _) =>
        {
            DialogHost.CloseDialog(dialog);
            var template = Vm.ActiveTemplate;
            // Page setup needs an active template; without one only a status message is shown.
            if (template == null)
            {
                Vm.StatusText = BelreLia.Abp.Localization.Loc.T("Msg:MiscCreateCategoryOrLabelFirst");
                return;
            }

            await OpenPageSetupAsync(template);
        };
        dialog.PrinterSettingsRequested += async (_, _) =>
        {
            DialogHost.CloseDialog(dialog);
            await ShowDialogAsync(new PrinterSettingsDialog(), BelreLia.Abp.Localization.Loc.T("Msg:MiscPrinterSettings"), true, false, true, 820, 560, true, true, false, 8, new Avalonia.Thickness(32));
        };
        dialog.LanguageRequested += (_, _) =>
        {
            DialogHost.CloseDialog(dialog);
            OnLanguageMenuItemClick(null, new RoutedEventArgs());
        };

        await ShowDialogAsync(dialog, BelreLia.Abp.Localization.Loc.T("Ui:Settings"), true, false, false, null, null, true, true, false, 4);
    }
}
