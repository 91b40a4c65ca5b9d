using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SPlug.Desktop.Services;

namespace SPlug.Desktop;

/// <summary>Everything that happened to a plug with what caused it - switches, reconnects, and power cuts.</summary>
public partial class HistoryWindow : Window
{
    private readonly DeviceDto _device;
    /// <summary>Counts loads, so a response that a newer load overtook is dropped.</summary>
    private int _loads;

    /// <summary>Where an "on" or an "off" came from and how to colour it; anything unknown stays grey.</summary>
    private static readonly Dictionary<string, (string label, string background, string colour)> Reasons = new()
    {
        ["app"] = ("From the app", "OnBg", "On"),
        ["schedule"] = ("Schedule", "AmberBg", "Amber"),
        ["battery"] = ("Battery automation", "OnBg", "On"),
        ["remote"] = ("Tuya scene / other app", "AmberBg", "Amber"),
        ["power_restored"] = ("Power restored", "AmberBg", "Amber"),
        ["button"] = ("Button on plug", "GreyBg", "Grey")
    };

    public HistoryWindow(DeviceDto device)
    {
        InitializeComponent();
        _device = device;
        Title = "History — " + device.Name;
        TitleText.Text = device.Name;
        // The first load waits for Loaded, and the selection handler skips changes made before
        // then, so the list is not fetched twice at start.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async void DaysBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Each days option stores its number of days as a string Tag.
        int days = int.Parse((string)((ComboBoxItem)DaysBox.SelectedItem).Tag);
        int load = ++_loads;
        StatusText.Text = "Loading…";
        EventList.ItemsSource = null;
        try
        {
            var events = await App.Api.HistoryAsync(_device.Id, days);
            if (load != _loads) return;
            EventList.ItemsSource = events.Select(Row).ToList();
            StatusText.Text = events.Count == 0 ? "Nothing happened in this period." : "";
        }
        catch (ApiException err)
        {
            if (load != _loads) return;
            // A bad-gateway status means the upstream history source failed, which gets its own
            // retry message; other errors show as the server sent them.
            StatusText.Text = err.Status == System.Net.HttpStatusCode.BadGateway
                ? "Couldn't load this plug's history from Tuya right now. Try again in a moment."
                : err.Message;
        }
    }

    private static object Row(HistoryEvent ev)
    {
        var local = DateTimeOffset.FromUnixTimeMilliseconds(ev.At).LocalDateTime;
        bool isSwitch = ev.Event is "on" or "off";
        // An unknown source keeps its raw text as the label but gets grey styling; a null source
        // gets an empty label.
        (string label, string background, string colour) reason =
            ev.Source is not null && Reasons.TryGetValue(ev.Source, out var r) ? r : (ev.Source ?? "", "GreyBg", "Grey");
        // "Today" reads nicer than the full date for what's happened this morning.
        string when = local.ToString(local.Date == DateTime.Today ? "'Today' HH:mm:ss" : "dd MMM HH:mm:ss");

        return new
        {
            When = when,
            What = ev.Event switch
            {
                "on" => "Turned ON",
                "off" => "Turned OFF",
                "online" => "Came online",
                _ => "Went offline (no power or Wi-Fi)"
            },
            // The switch rows are the point of the table; drops and reconnects read as footnotes.
            WhatWeight = isSwitch ? FontWeights.SemiBold : FontWeights.Normal,
            WhatOpacity = isSwitch ? 1.0 : 0.7,
            Reason = reason.label,
            Background = PlugItem.Res(reason.background),
            Foreground = PlugItem.Res(reason.colour),
            // Bare reachability events carry no source, so they don't get a pill.
            ReasonVisibility = isSwitch && ev.Source is not null ? Visibility.Visible : Visibility.Collapsed
        };
    }
}
