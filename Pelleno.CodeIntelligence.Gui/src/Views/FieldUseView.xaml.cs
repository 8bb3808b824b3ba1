using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Pelleno.CodeIntelligence.Gui.Engine;
using Protocol = Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>
/// The Tools tab's Field Use view: where the chosen table's fields are read and written. A table picker sits above the result, because field use is shown for one chosen table at a time.
/// </summary>
public partial class FieldUseView : UserControl, IToolTabContent
{
    public event Action<bool>? BusyChanged;

    public FieldUseView()
    {
        InitializeComponent();
        // Loaded can fire again each time the view re-enters the visual tree, and every time it
        // refills the picker and keeps the current choice if it is still listed.
        Loaded += async (_, _) => await LoadAsync(
            (TableCombo.SelectedItem as TableChoice)?.Id.ToString(), refreshPicker: true);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync(
        (TableCombo.SelectedItem as TableChoice)?.Id.ToString(), refreshPicker: true);

    private async void TableCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic refill (below) must not re-enter the load by itself.
        if (_filling) { return; }

        if (TableCombo.SelectedItem is TableChoice choice)
        {
            await LoadAsync(choice.Id.ToString());
        }
    }

    /// <summary>
    /// This is true only while FillPicker is running. Setting ItemsSource and SelectedIndex raises
    /// SelectionChanged synchronously, and this flag stops that from starting a second load.
    /// </summary>
    private bool _filling;

    /// <summary>Loads the table picker and one table's field-use view (a pick from the picker passes refreshPicker false: the list is unchanged, the choice is the parameter).</summary>
    internal async Task LoadAsync(string? table, bool refreshPicker = false)
    {
        var registersRoot = AppState.LastRegistersRoot;
        var ready = !string.IsNullOrEmpty(AppState.ProjectRoot) && !string.IsNullOrEmpty(registersRoot);

        // The previous result is hidden before anything else, so stale rows never stay under a new
        // status.
        FieldList.Visibility = Visibility.Collapsed;
        HeaderText.Text = "";

        if (!ready)
        {
            StatusText.Text = FieldUseLines.Status(null, false);
            return;
        }

        BusyChanged?.Invoke(true);

        try
        {
            // Refill the picker on a refresh or while it is still empty; the requested table is kept only while the picker still lists it.
            if (refreshPicker || TableCombo.Items.Count == 0)
            {
                var setup = await EngineApi.Tools.SetupFieldUseAsync(registersRoot!, AppState.ProjectRoot!, "");
                // A null or non-numeric table requests no selection.
                int? selected = int.TryParse(table, out var wanted) ? wanted : null;
                FillPicker(setup.Tables, selected);
                // The requested table is dropped when the refreshed list no longer offers it.
                table = FieldUseLines.PickerSelection(setup.Tables, selected) is null ? null : table;

                if (setup.Status != "tables" || table is null)
                {
                    // Not readable, no tables, or no table to load: the status lines say why.
                    StatusText.Text = FieldUseLines.Status(setup, hasSweep: true);
                    return;
                }
            }

            // A pick from the picker comes straight here. The second call passes the table to get
            // that table's field use.
            var view = await EngineApi.Tools.SetupFieldUseAsync(registersRoot!, AppState.ProjectRoot!, table);

            StatusText.Text = FieldUseLines.Status(view, hasSweep: true);

            // Any status other than "shown" leaves the list collapsed, as set above.
            if (view.Status == "shown")
            {
                HeaderText.Text = FieldUseLines.Header(view);
                FieldList.ItemsSource = FieldUseLines.Rows(view);
                FieldList.Visibility = Visibility.Visible;
            }
        }
        catch (LicenceRefusedException refused)
        {
            StatusText.Text = FieldUseLines.Refused(refused.DialogText);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Field use not read: " + ex.Message);
            StatusText.Text = FieldUseLines.Error(ex.Message);
        }
        finally
        {
            BusyChanged?.Invoke(false);
        }
    }

    private void FillPicker(IReadOnlyList<Protocol.SetupTableChoiceView> tables, int? selected)
    {
        _filling = true;

        try
        {
            TableCombo.ItemsSource = tables
                .Select(t => new TableChoice(t.TableId, $"{t.TableId} {t.TableName} ({t.FieldsTotal} populated)"))
                .ToList();

            // A value of -1 clears the selection when the requested table is not in the list.
            TableCombo.SelectedIndex = FieldUseLines.PickerSelection(tables, selected) ?? -1;
        }
        finally
        {
            _filling = false;
        }
    }

    private sealed record TableChoice(int Id, string Label)
    {
        /// <summary>
        /// The combo shows items through ToString, since no display path is set.
        /// </summary>
        public override string ToString() => Label;
    }
}
