/*
 * Settings panel code-behind that mirrors the plugin's settings into checkboxes, colour pickers
 * and leaderboard column combo boxes, and writes the user's changes back. Data comes in through
 * SetPlugin and later SettingsChanged events, which both funnel into UpdateUIFromSettings and
 * UpdateAllColumnLists. Checkbox and colour handlers push each change straight to the plugin;
 * column combo boxes write into Settings and then rebuild every column list, so a number taken by
 * one field drops out of the others. Nothing is persisted until one of the Save buttons calls
 * SaveSettings, and every handler does nothing until SetPlugin has supplied a plugin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimHubXtra
{
    public partial class XtraControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until SetPlugin runs, and every handler checks it first, so events raised
        /// while the XAML loads are ignored.
        /// </summary>
        private XtraPlugin _plugin;
        /// <summary>
        /// Null whenever no plugin is set; the XAML can bind through it, and
        /// NotifyPropertyChanged(nameof(Settings)) makes those bindings read it again.
        /// </summary>
        public XtraSettings Settings => _plugin?.Settings;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The fixed pool of column numbers, 1 through 15, from which each combo box's choices are
        /// drawn.
        /// </summary>
        private readonly List<int> _allColumns = Enumerable.Range(1, 15).ToList();

        /// <summary>
        /// Each collection feeds one column combo box and is rebuilt in place by UpdateColumnList
        /// rather than replaced, so the binding keeps pointing at the same instance.
        /// </summary>
        public ObservableCollection<int> AvailableColumnsForCarNumbers { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForCarImages { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForTires { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForRatings { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForDriverNames { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForDeltaGap { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForBestLap { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForLastLap { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForSectorTimes { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForPitInfo { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForClubname { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableColumnsForLapNumber { get; } = new ObservableCollection<int>();

        /// <summary>
        /// Set only while ColumnComboBox_SelectionChanged is rebuilding the lists; the rebuild sets
        /// SelectedItem on each combo box, which raises this handler again, and the flag stops that
        /// nested call from starting another rebuild.
        /// </summary>
        private bool _updatingLists = false;

        public XtraControl()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control, which is how the
            // AvailableColumnsFor collections and Settings reach the combo boxes.
            this.DataContext = this;
            // Returns at once here because no plugin is set yet; the real fill happens in
            // SetPlugin.
            UpdateAllColumnLists();
        }

        /// <summary>
        /// Builds one shared colour list and selects each picker's stored colour; the selection
        /// step is skipped while Settings is null.
        /// </summary>
        private void InitializeColorPickers()
        {
            // Reads every static Color property of the WPF Colors class by reflection;
            // GetValue(null) works because the properties are static.
            var windowsColors = typeof(Colors).GetProperties()
                .Where(p => p.PropertyType == typeof(Color))
                .Select(p => (Color)p.GetValue(null))
                .ToList();

            // All six pickers share one List<Color> instance, which UpdateUIFromSettings later
            // reads back through ThemeColorPicker.ItemsSource.
            this.ThemeColorPicker.ItemsSource = windowsColors;
            this.TCGainColorPicker.ItemsSource = windowsColors;
            this.TCSlipColorPicker.ItemsSource = windowsColors;
            this.TCCutColorPicker.ItemsSource = windowsColors;
            this.ABSColorPicker.ItemsSource = windowsColors;
            this.DRSColorPicker.ItemsSource = windowsColors;

            if (Settings != null)
            {
                this.ThemeColorPicker.SelectedItem = FindMatchingColor(windowsColors, Settings.ThemeColor);
                this.TCGainColorPicker.SelectedItem = FindMatchingColor(windowsColors, Settings.TractionControlGainColor);
                this.TCSlipColorPicker.SelectedItem = FindMatchingColor(windowsColors, Settings.TractionControlSlipColor);
                this.TCCutColorPicker.SelectedItem = FindMatchingColor(windowsColors, Settings.TractionControlCutColor);
                this.ABSColorPicker.SelectedItem = FindMatchingColor(windowsColors, Settings.ABSColor);
                this.DRSColorPicker.SelectedItem = FindMatchingColor(windowsColors, Settings.DRSColor);
            }
        }

        /// <summary>
        /// Only an exact ARGB match is returned. Any colour not in the list gives null, so the
        /// picker is left without a selection and its handler keeps the stored colour.
        /// </summary>
        private Color? FindMatchingColor(List<Color> colors, Color targetColor)
        {
            // FirstOrDefault returns default(Color) when nothing matches, and that value has all
            // four channels at 0.
            var exactMatch = colors.FirstOrDefault(c => c.R == targetColor.R && c.G == targetColor.G && 
                                                         c.B == targetColor.B && c.A == targetColor.A);
            // Compares the channels of the result itself, so the default value returned on a miss
            // is what gets turned into null here.
            if (exactMatch.R == 0 && exactMatch.G == 0 && exactMatch.B == 0 && exactMatch.A == 0)
            {
                return null;
            }
            return exactMatch;
        }

        /// <summary>
        /// Expected call order is subscribe, fill the colour pickers, build column lists, copy the
        /// remaining values into controls, then notify bindings; the pickers must be filled before
        /// UpdateUIFromSettings, which only reselects colours when ItemsSource is set.
        /// </summary>
        public void SetPlugin(XtraPlugin plugin)
        {
            _plugin = plugin;
            if (_plugin != null)
            {
                // Paired with the unsubscribe in OnControlClosed; each call to SetPlugin adds one
                // more subscription.
                _plugin.SettingsChanged += Plugin_SettingsChanged;
            }
            
            InitializeColorPickers();
            UpdateAllColumnLists();
            UpdateUIFromSettings();
            // Tells bindings that read Settings to re-evaluate now that a plugin is present.
            NotifyPropertyChanged(nameof(Settings));
        }

        /// <summary>
        /// May be raised off the UI thread; the work is queued with BeginInvoke, so it runs later
        /// and the raising thread does not wait for it.
        /// </summary>
        private void Plugin_SettingsChanged(object sender, EventArgs e)
        {
            // UpdateUIFromSettings touches UI elements, so run it on the dispatcher thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                // Notifies after the controls are updated so any bindings on Settings pick up the
                // same values.
                UpdateUIFromSettings();
                NotifyPropertyChanged(nameof(Settings));
            }));
        }

        /// <summary>
        /// Pushes the current Settings into the checkboxes, colour pickers and column combo boxes.
        /// Setting IsChecked or SelectedItem here raises the same Changed handlers as a user click,
        /// so the values are written back to the plugin unchanged.
        /// </summary>
        private void UpdateUIFromSettings()
        {
            // Guards both calls above, which can reach here before a plugin is attached.
            if (_plugin == null || Settings == null) return;

            // Any exception is logged and swallowed, so a failure part way leaves the controls it
            // had already set and the rest as they were.
            try 
            {
                 // Checkboxes
                if (MulticlassCheckbox != null) MulticlassCheckbox.IsChecked = Settings.MulticlassVisible;
                // Each null check covers the case where the named XAML element has not been
                // created yet.
                if (MapVisibleCheckbox != null) MapVisibleCheckbox.IsChecked = Settings.MapVisible;
                if (CarNumbersCheckbox != null) CarNumbersCheckbox.IsChecked = Settings.CarNumbersVisible;
                if (CarImagesCheckbox != null) CarImagesCheckbox.IsChecked = Settings.CarImagesVisible;
                if (TiresCheckbox != null) TiresCheckbox.IsChecked = Settings.TiresVisible;
                if (RatingsCheckbox != null) RatingsCheckbox.IsChecked = Settings.RatingsVisible;
                if (DriverNamesCheckbox != null) DriverNamesCheckbox.IsChecked = Settings.DriverNamesVisible;
                if (DeltaGapCheckbox != null) DeltaGapCheckbox.IsChecked = Settings.DeltaGapVisible;
                if (BestLapCheckbox != null) BestLapCheckbox.IsChecked = Settings.BestLapVisible;
                if (LastLapCheckbox != null) LastLapCheckbox.IsChecked = Settings.LastLapVisible;
                if (SectorTimesCheckbox != null) SectorTimesCheckbox.IsChecked = Settings.SectorTimesVisible;
                if (PitInfoCheckbox != null) PitInfoCheckbox.IsChecked = Settings.PitInfoVisible;
                if (ClubnameCheckbox != null) ClubnameCheckbox.IsChecked = Settings.ClubnameVisible;
                if (LapNumberCheckbox != null) LapNumberCheckbox.IsChecked = Settings.LapNumberVisible;

                // Color Pickers (ensure we use the same list instance or re-match the color)
                if (ThemeColorPicker.ItemsSource != null)
                {
                    // The pickers hold a List<Color>, so this cast succeeds after
                    // InitializeColorPickers. ToList gives FindMatchingColor the List type it
                    // takes.
                    var colors = ThemeColorPicker.ItemsSource as IEnumerable<Color>;
                    // Null only if ItemsSource is something other than a sequence of Color, in
                    // which case the pickers are left untouched.
                    if (colors != null) 
                    {
                        var colorList = colors.ToList();
                        ThemeColorPicker.SelectedItem  = FindMatchingColor(colorList, Settings.ThemeColor);
                        TCGainColorPicker.SelectedItem = FindMatchingColor(colorList, Settings.TractionControlGainColor);
                        TCSlipColorPicker.SelectedItem = FindMatchingColor(colorList, Settings.TractionControlSlipColor);
                        TCCutColorPicker.SelectedItem  = FindMatchingColor(colorList, Settings.TractionControlCutColor);
                        ABSColorPicker.SelectedItem    = FindMatchingColor(colorList, Settings.ABSColor);
                        DRSColorPicker.SelectedItem    = FindMatchingColor(colorList, Settings.DRSColor);
                    }
                }

                // Columns
                UpdateAllColumnLists(); // This handles ComboBox ItemsSource and selection
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace.
                SimHub.Logging.Current.Error($"XtraControl: Error updating UI from settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Detaches from SettingsChanged so a closed control stops receiving updates; calls made
        /// while no plugin is set do nothing.
        /// </summary>
        public void OnControlClosed()
        {
            if (_plugin != null)
            {
                _plugin.SettingsChanged -= Plugin_SettingsChanged;
            }
        }

        /// <summary>
        /// Rebuilds all twelve column lists from the current Settings and then reselects each combo
        /// box's stored value. Clearing a list clears its combo box's selection, so the
        /// SelectedItem assignments after the rebuild are what restore it.
        /// </summary>
        private void UpdateAllColumnLists()
        {
            if (_plugin == null || Settings == null) return;
            // Snapshot of the column every field holds; each field's list leaves out numbers
            // claimed by the other fields.
            var allSelectedValues = new List<int> { 
                Settings.CarNumbersColumn, Settings.CarImagesColumn, Settings.TiresColumn, 
                Settings.RatingsColumn, Settings.DriverNamesColumn, Settings.DeltaGapColumn,
                Settings.BestLapColumn, Settings.LastLapColumn, Settings.SectorTimesColumn,
                Settings.PitInfoColumn, Settings.ClubnameColumn, Settings.LapNumberColumn
            };

            UpdateColumnList(AvailableColumnsForCarNumbers, Settings.CarNumbersColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForCarImages, Settings.CarImagesColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForTires, Settings.TiresColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForRatings, Settings.RatingsColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForDriverNames, Settings.DriverNamesColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForDeltaGap, Settings.DeltaGapColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForBestLap, Settings.BestLapColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForLastLap, Settings.LastLapColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForSectorTimes, Settings.SectorTimesColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForPitInfo, Settings.PitInfoColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForClubname, Settings.ClubnameColumn, allSelectedValues);
            UpdateColumnList(AvailableColumnsForLapNumber, Settings.LapNumberColumn, allSelectedValues);

            // Setting SelectedItem raises ColumnComboBox_SelectionChanged, which writes back the
            // same value.
            if (CarNumbersColumnComboBox != null) CarNumbersColumnComboBox.SelectedItem = Settings.CarNumbersColumn;
            if (CarImagesColumnComboBox != null) CarImagesColumnComboBox.SelectedItem = Settings.CarImagesColumn;
            if (TiresColumnComboBox != null) TiresColumnComboBox.SelectedItem = Settings.TiresColumn;
            if (RatingsColumnComboBox != null) RatingsColumnComboBox.SelectedItem = Settings.RatingsColumn;
            if (DriverNamesColumnComboBox != null) DriverNamesColumnComboBox.SelectedItem = Settings.DriverNamesColumn;
            if (DeltaGapColumnComboBox != null) DeltaGapColumnComboBox.SelectedItem = Settings.DeltaGapColumn;
            if (BestLapColumnComboBox != null) BestLapColumnComboBox.SelectedItem = Settings.BestLapColumn;
            if (LastLapColumnComboBox != null) LastLapColumnComboBox.SelectedItem = Settings.LastLapColumn;
            if (SectorTimesColumnComboBox != null) SectorTimesColumnComboBox.SelectedItem = Settings.SectorTimesColumn;
            if (PitInfoColumnComboBox != null) PitInfoColumnComboBox.SelectedItem = Settings.PitInfoColumn;
            if (ClubnameColumnComboBox != null) ClubnameColumnComboBox.SelectedItem = Settings.ClubnameColumn;
            if (LapNumberColumnComboBox != null) LapNumberColumnComboBox.SelectedItem = Settings.LapNumberColumn;
        }

        /// <summary>
        /// Builds the choices for one combo box: its own value first, then every number from 1 to
        /// 15 that no field holds. Example: with the twelve fields on 1..12 and this one on 3, the
        /// list becomes [3, 13, 14, 15].
        /// </summary>
        private void UpdateColumnList(ObservableCollection<int> columnList, int selectedValue, List<int> allSelectedValues)
        {
            // Cleared and refilled in place so the bound ComboBox sees collection-change events
            // instead of a new source.
            columnList.Clear();
            // Added before the loop so the current value is always present and first, even when
            // another field holds the same number or it lies outside 1..15.
            columnList.Add(selectedValue);
            foreach (var column in _allColumns)
            {
                // A number held by any field is skipped unless it is this field's own value.
                if (!allSelectedValues.Contains(column) || column == selectedValue)
                {
                    // Stops this field's own value from being added a second time, since it was
                    // placed at the front already.
                    if (!columnList.Contains(column))
                    {
                        columnList.Add(column);
                    }
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when a listener is attached; used here just for Settings.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reads the picker's SelectedItem instead of the event args; it is null when no exact
        /// colour match was found, and the null check then leaves the stored theme colour alone.
        /// </summary>
        private void ThemeColorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ThemeColorPicker.SelectedItem != null && _plugin != null)
            {
                _plugin.ThemeColor = (Color)ThemeColorPicker.SelectedItem;
            }
        }

        /// <summary>
        /// Uses the newly added item from the event; a selection cleared to null has no added item
        /// and changes nothing. The four handlers after this one follow the same pattern for their
        /// own colours.
        /// </summary>
        private void TCGainColorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_plugin != null && e.AddedItems.Count > 0)
            {
                _plugin.TractionControlGainColor = (Color)e.AddedItems[0];
            }
        }

        private void TCSlipColorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_plugin != null && e.AddedItems.Count > 0)
            {
                _plugin.TractionControlSlipColor = (Color)e.AddedItems[0];
            }
        }

        private void TCCutColorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_plugin != null && e.AddedItems.Count > 0)
            {
                _plugin.TractionControlCutColor = (Color)e.AddedItems[0];
            }
        }

        private void ABSColorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_plugin != null && e.AddedItems.Count > 0)
            {
                _plugin.ABSColor = (Color)e.AddedItems[0];
            }
        }

        private void DRSColorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_plugin != null && e.AddedItems.Count > 0)
            {
                _plugin.DRSColor = (Color)e.AddedItems[0];
            }
        }

        /// <summary>
        /// Colour changes already reached the plugin through the picker handlers; this only
        /// persists them, and the confirmation appears only when a plugin is present.
        /// </summary>
        private void SaveAssistColors_Click(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.SaveSettings();
                MessageBox.Show("Assist colors saved successfully!", "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Same save path as the assist colours; SaveSettings persists all current settings, not
        /// just the theme colour.
        /// </summary>
        private void SaveThemeColor_Click(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.SaveSettings();
                MessageBox.Show("Theme color settings saved successfully!", "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// A null IsChecked, possible on a three-state checkbox, is stored as false; the other
        /// checkbox handlers follow the same rule.
        /// </summary>
        private void CarNumbersCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.CarNumbersVisible = CarNumbersCheckbox.IsChecked ?? false;
            }
        }

        private void CarImagesCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.CarImagesVisible = CarImagesCheckbox.IsChecked ?? false;
            }
        }

        private void TiresCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.TiresVisible = TiresCheckbox.IsChecked ?? false;
            }
        }

        private void RatingsCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.RatingsVisible = RatingsCheckbox.IsChecked ?? false;
            }
        }

        private void DriverNamesCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.DriverNamesVisible = DriverNamesCheckbox.IsChecked ?? false;
            }
        }

        private void DeltaGapCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.DeltaGapVisible = DeltaGapCheckbox.IsChecked ?? false;
            }
        }

        private void BestLapCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.BestLapVisible = BestLapCheckbox.IsChecked ?? false;
            }
        }

        private void LastLapCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.LastLapVisible = LastLapCheckbox.IsChecked ?? false;
            }
        }

        private void SectorTimesCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.SectorTimesVisible = SectorTimesCheckbox.IsChecked ?? false;
            }
        }

        /// <summary>
        /// Same pattern as the other checkbox handlers, writing the plugin's MulticlassVisible
        /// property directly.
        /// </summary>
        private void MulticlassCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.MulticlassVisible = MulticlassCheckbox.IsChecked ?? false;
            }
        }

        private void MapVisibleCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.MapVisible = MapVisibleCheckbox.IsChecked ?? false;
            }
        }

        private void PitInfoCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.PitInfoVisible = PitInfoCheckbox.IsChecked ?? false;
            }
        }

        private void ClubnameCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.ClubnameVisible = ClubnameCheckbox.IsChecked ?? false;
            }
        }

        private void LapNumberCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                _plugin.LapNumberVisible = LapNumberCheckbox.IsChecked ?? false;
            }
        }

        /// <summary>
        /// Copies every column combo box's selection into Settings, saves, then asks the plugin to
        /// UpdateColumnProperties, in that order, so the plugin acts on the values just saved.
        /// </summary>
        private void SaveLeaderboardSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_plugin != null)
            {
                // The cast to int assumes each combo box currently has a selection.
                _plugin.Settings.CarNumbersColumn = (int)CarNumbersColumnComboBox.SelectedItem;
                _plugin.Settings.CarImagesColumn = (int)CarImagesColumnComboBox.SelectedItem;
                _plugin.Settings.TiresColumn = (int)TiresColumnComboBox.SelectedItem;
                _plugin.Settings.RatingsColumn = (int)RatingsColumnComboBox.SelectedItem;
                _plugin.Settings.DriverNamesColumn = (int)DriverNamesColumnComboBox.SelectedItem;
                _plugin.Settings.DeltaGapColumn = (int)DeltaGapColumnComboBox.SelectedItem;
                _plugin.Settings.BestLapColumn = (int)BestLapColumnComboBox.SelectedItem;
                _plugin.Settings.LastLapColumn = (int)LastLapColumnComboBox.SelectedItem;
                _plugin.Settings.SectorTimesColumn = (int)SectorTimesColumnComboBox.SelectedItem;
                _plugin.Settings.PitInfoColumn = (int)PitInfoColumnComboBox.SelectedItem;
                _plugin.Settings.ClubnameColumn = (int)ClubnameColumnComboBox.SelectedItem;
                _plugin.Settings.LapNumberColumn = (int)LapNumberColumnComboBox.SelectedItem;

                // Persists every setting, including the visibility flags and colours that the
                // other handlers changed earlier.
                _plugin.SaveSettings();
                _plugin.UpdateColumnProperties();
                MessageBox.Show("Leaderboard settings saved successfully!", "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Shared by all twelve column combo boxes. The value goes into Settings at once but is not
        /// saved until the Save button is clicked. A null SelectedItem, as happens while a list is
        /// being cleared, is ignored.
        /// </summary>
        private void ColumnComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Matching sender against each field by reference picks which setting to write; a
            // combo box that matches none of them still triggers the rebuild below.
            if (_plugin != null && Settings != null && sender is ComboBox comboBox && comboBox.SelectedItem != null)
            {
                // Determine which setting to update by object reference
                if (comboBox == CarNumbersColumnComboBox) Settings.CarNumbersColumn = (int)comboBox.SelectedItem;
                else if (comboBox == CarImagesColumnComboBox) Settings.CarImagesColumn = (int)comboBox.SelectedItem;
                else if (comboBox == TiresColumnComboBox) Settings.TiresColumn = (int)comboBox.SelectedItem;
                else if (comboBox == RatingsColumnComboBox) Settings.RatingsColumn = (int)comboBox.SelectedItem;
                else if (comboBox == DriverNamesColumnComboBox) Settings.DriverNamesColumn = (int)comboBox.SelectedItem;
                else if (comboBox == DeltaGapColumnComboBox) Settings.DeltaGapColumn = (int)comboBox.SelectedItem;
                else if (comboBox == BestLapColumnComboBox) Settings.BestLapColumn = (int)comboBox.SelectedItem;
                else if (comboBox == LastLapColumnComboBox) Settings.LastLapColumn = (int)comboBox.SelectedItem;
                else if (comboBox == SectorTimesColumnComboBox) Settings.SectorTimesColumn = (int)comboBox.SelectedItem;
                else if (comboBox == PitInfoColumnComboBox) Settings.PitInfoColumn = (int)comboBox.SelectedItem;
                else if (comboBox == ClubnameColumnComboBox) Settings.ClubnameColumn = (int)comboBox.SelectedItem;
                else if (comboBox == LapNumberColumnComboBox) Settings.LapNumberColumn = (int)comboBox.SelectedItem;

                // The rebuild sets SelectedItem on every combo box, which re-enters this handler;
                // the flag lets those nested calls store their value but skip a second rebuild.
                if (!_updatingLists)
                {
                    // The finally block clears the flag even if the rebuild throws, so later
                    // selections can rebuild the lists again.
                    _updatingLists = true;
                    try { UpdateAllColumnLists(); }
                    finally { _updatingLists = false; }
                }
            }
        }
    }
}
