using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SPlug.Desktop.Services;

namespace SPlug.Desktop;

/// <summary>A plug's schedules: the server switches the plug at the set times, whether or not this PC is on.</summary>
public partial class SchedulesWindow : Window
{
    private readonly DeviceDto _device;

    public SchedulesWindow(DeviceDto device)
    {
        InitializeComponent();
        _device = device;
        Title = "Schedules — " + device.Name;
        TitleText.Text = device.Name;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "Loading…";
        ScheduleList.ItemsSource = null;
        try
        {
            var schedules = await App.Api.SchedulesAsync(_device.Id);
            ScheduleList.ItemsSource = schedules.Select(Row).ToList();
            StatusText.Text = schedules.Count == 0 ? "No schedules yet." : "";
        }
        catch (ApiException err)
        {
            StatusText.Text = err.Message;
        }
    }

    private static object Row(ScheduleDto s) => new
    {
        Schedule = s,
        Enabled = s.IsEnabled == 1,
        Summary = $"{s.TimeOfDay}  {(s.Action == "on" ? "ON" : "OFF")}  {s.Name}",
        // "mon,tue" reads as "Mon, Tue".
        Days = string.Join(", ", s.DaysOfWeek.Split(',').Select(d => d.Length > 0 ? char.ToUpper(d[0]) + d[1..] : d))
    };

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var time = TimeBox.Text.Trim();
        var days = string.Join(",", DaysPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag));
        // Like the login form: nothing is sent while a field is missing; a badly written time is
        // left for the server to refuse.
        if (time.Length == 0 || days.Length == 0)
        {
            StatusText.Text = "Enter a time and tick at least one day.";
            return;
        }

        AddButton.IsEnabled = false;
        try
        {
            var name = NameBox.Text.Trim();
            await App.Api.CreateScheduleAsync(_device.Id, name.Length > 0 ? name : null,
                (string)((ComboBoxItem)ActionBox.SelectedItem).Tag, days, time);
            NameBox.Text = "";
            await LoadAsync();
        }
        catch (ApiException err)
        {
            StatusText.Text = err.Message;
        }
        finally
        {
            AddButton.IsEnabled = true;
        }
    }

    private async void Enabled_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: ScheduleDto s } box) return;
        await ChangeAsync(() => App.Api.SetScheduleEnabledAsync(s.Id, box.IsChecked == true));
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ScheduleDto s })
            await ChangeAsync(() => App.Api.DeleteScheduleAsync(s.Id));
    }

    /// <summary>Runs one change, then lists again so the rows show what the server now holds, also
    /// after a refusal, which puts a clicked checkbox back.</summary>
    private async Task ChangeAsync(Func<Task> change)
    {
        string? error = null;
        try
        {
            await change();
        }
        catch (ApiException err)
        {
            error = err.Message;
        }
        await LoadAsync();
        if (error is not null) StatusText.Text = error;
    }
}
