/*
 * Runs as a SimHub plugin that reads iRacing session and telemetry data through an IRacingSdk
 * object and republishes it as named Xtra.* properties, together with the user's display settings,
 * by registering delegates with AttachDelegate. Settings are loaded once in Init and stay in one
 * shared object. Each public property setter writes into that object, re-registers the matching
 * property delegate and saves the whole object under the GeneralSettings key. Session-info events
 * rebuild the per-driver dictionaries and then compute per-class SoF values. Telemetry events
 * rebuild the position-to-car map, which the session handler later reads, so the two handlers
 * depend on each other through these fields. Two registered actions toggle the multiclass and map
 * flags, and some flag changes are announced to the settings UI by raising SettingsChanged on the
 * WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using IRSDKSharper; // Benötigt für iRacing SDK
using SimHub.Plugins;
using GameReaderCommon;
using SimHubXtra.Properties;
using SimHub.Plugins.Styles;

namespace SimHubXtra
{
    [PluginDescription("SimHub-Plugin for 4th Monitors")]
    [PluginAuthor("Alex Sample")]
    [PluginName("Xtra")]
    public class XtraPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        // iRacing SDK Objekte
        private IRacingSdk irsdk;

        // Daten für iRating, SF und Positionen
        private Dictionary<int, float> iRatingData = new Dictionary<int, float>();
        private Dictionary<int, float> safetyRatingData = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by the 1-based car index. Telemetry ticks overwrite entries but never remove them,
        /// and each Xtra.ClassPosition.{carIdx} delegate reads its value from here at the moment it
        /// is queried.
        /// </summary>
        private Dictionary<int, int> classPositionsData = new Dictionary<int, int>();
        /// <summary>
        /// Reverse map from class position to 1-based car index. It is cleared and rebuilt on every
        /// telemetry tick, and OnSessionInfo reads it to publish names, numbers and classes per
        /// position.
        /// </summary>
        private Dictionary<int, int> carIdxByClassPosition = new Dictionary<int, int>();

        // Daten für Fahrer und Klassen
        private Dictionary<int, string> carClassData = new Dictionary<int, string>(); // CarIdx -> Klasse
        /// <summary>
        /// Holds only drivers with a non-empty class name. Its sorted keys define the 1-based class
        /// index used by the SoF, ClassName and ClassIndex properties.
        /// </summary>
        private Dictionary<string, List<int>> driversByClass = new Dictionary<string, List<int>>(); // Klasse -> Liste von CarIdx
        /// <summary>
        /// Rebuilt by UpdateSoFValues. The Xtra.SoF.{n} delegates look their class up here when
        /// read, so a class missing at that moment yields 0.0.
        /// </summary>
        private Dictionary<string, double> classSOFValues = new Dictionary<string, double>(); // Klasse -> SoF-Wert

        public PluginManager PluginManager { get; set; }
        public XtraSettings Settings { get; private set; }

        /// <summary>
        /// A new image is built on every read by encoding the resource bitmap through
        /// BitmapToImageSource.
        /// </summary>
        public ImageSource PictureIcon => this.BitmapToImageSource(SimHubXtra.Properties.Resources.monitor);

        /// <summary>
        /// Raised only through the WPF dispatcher, by UpdateMulticlassVisibleProperty and
        /// NotifySettingsChanged; the other setters do not raise it.
        /// </summary>
        public event EventHandler SettingsChanged;

        public string LeftMenuTitle => "Xtra";

        public void Init(PluginManager pluginManager)
        {
            PluginManager = pluginManager;

            // Settings must be loaded before the Update calls below, because each of them
            // registers delegates that read from Settings. When nothing is stored yet, a fresh
            // XtraSettings is used.
            Settings = this.ReadCommonSettings<XtraSettings>("GeneralSettings", () => new XtraSettings());

            // Registers every settings-based property once at startup, so dashboards can read them
            // before any setter runs. UpdateMulticlassVisibleProperty also queues a
            // SettingsChanged event here.
            UpdateThemeColorProperties();
            UpdateCarNumbersVisibleProperty();
            UpdateCarImagesVisibleProperty();
            UpdateRatingsVisibleProperty();
            UpdateTiresVisibleProperty();
            UpdateMulticlassVisibleProperty();
            UpdateRepeaterItemsProperty();
            UpdateColumnProperties();
            UpdateDriverNamesVisibleProperty();
            UpdateDeltaGapVisibleProperty();
            UpdateBestLapVisibleProperty();
            UpdateLastLapVisibleProperty();
            UpdateSectorTimesVisibleProperty();
            UpdateTractionControlGainColorProperties();
            UpdateTractionControlSlipColorProperties();
            UpdateTractionControlCutColorProperties();
            UpdateABSColorProperties();
            UpdateDRSColorProperties();
            UpdatePitInfoVisibleProperty();
            UpdateClubnameVisibleProperty();
            UpdateLapNumberVisibleProperty();
            UpdateMapVisibleProperty();

            // SimHub bindings refer to these action names. Each handler ignores its plugin and
            // game-data arguments and only flips a stored flag.
            PluginManager.AddAction("XtraPlugin.ToggleMulticlass", (plugin, gameData) =>
            {
                SimHub.Logging.Current.Info("XtraPlugin: ToggleMulticlass action triggered");
                ToggleMulticlassState();
            });
            PluginManager.AddAction("XtraPlugin.ToggleMap", (plugin, gameData) =>
            {
                SimHub.Logging.Current.Info("XtraPlugin: ToggleMap action triggered");
                ToggleMapState();
            });

            // iRacing SDK initialisieren
            irsdk = new IRacingSdk(false);
            // Handlers are attached before Start so the first connection, session and telemetry
            // callbacks reach them.
            irsdk.OnConnected += OnConnected;
            irsdk.OnDisconnected += OnDisconnected;
            irsdk.OnSessionInfo += OnSessionInfo;
            irsdk.OnTelemetryData += OnTelemetryUpdated;
            irsdk.UpdateInterval = 30;
            irsdk.Start();

            SimHub.Logging.Current.Info("XtraPlugin: Init access");
        }
        /// <summary>
        /// Writes the flag straight onto Settings and saves. Re-registering the property afterwards
        /// also queues SettingsChanged, so the UI hears about the change even though the
        /// MulticlassVisible setter is bypassed.
        /// </summary>
        public void ToggleMulticlassState()
        {
            SimHub.Logging.Current.Info($"XtraPlugin: ToggleMulticlass called - current value: {Settings.MulticlassVisible}");
            Settings.MulticlassVisible = !Settings.MulticlassVisible;
            SaveSettings();
            UpdateMulticlassVisibleProperty();
            SimHub.Logging.Current.Info($"XtraPlugin: Multiclass toggled to {Settings.MulticlassVisible}");
        }
        /// <summary>
        /// Goes through the MapVisible setter, so the change is saved, republished and announced in
        /// one step. The new value always differs from the old one, so the setter's equality guard
        /// never skips it.
        /// </summary>
        public void ToggleMapState()
        {
            SimHub.Logging.Current.Info($"XtraPlugin: ToggleMap called - current value: {Settings.MapVisible}");
            MapVisible = !Settings.MapVisible;
            SimHub.Logging.Current.Info($"XtraPlugin: Map toggled to {Settings.MapVisible}");
        }

        //Helper to convert Bitmap to ImageSource
        private ImageSource BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            // Encodes the bitmap to PNG in memory and decodes it back as a WPF BitmapImage.
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                memory.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream, so the image stays valid after the
                // using block disposes the MemoryStream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze(); // Für Multi-Threading
                return image;
            }
        }
        /// <summary>
        /// Each column setter stores the number, re-registers all twelve column delegates through
        /// UpdateColumnProperties and then saves. The value is not range-checked here.
        /// </summary>
        public int CarNumbersColumn
        {
            get
            {
                return Settings.CarNumbersColumn;
            }
            set
            {
                Settings.CarNumbersColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int CarImagesColumn
        {
            get
            {
                return Settings.CarImagesColumn;
            }
            set
            {
                Settings.CarImagesColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int TiresColumn
        {
            get
            {
                return Settings.TiresColumn;
            }
            set
            {
                Settings.TiresColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int RatingsColumn
        {
            get
            {
                return Settings.RatingsColumn;
            }
            set
            {
                Settings.RatingsColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int DriverNamesColumn
        {
            get
            {
                return Settings.DriverNamesColumn;
            }
            set
            {
                Settings.DriverNamesColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int DeltaGapColumn
        {
            get
            {
                return Settings.DeltaGapColumn;
            }
            set
            {
                Settings.DeltaGapColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int BestLapColumn
        {
            get
            {
                return Settings.BestLapColumn;
            }
            set
            {
                Settings.BestLapColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int LastLapColumn
        {
            get
            {
                return Settings.LastLapColumn;
            }
            set
            {
                Settings.LastLapColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int SectorTimesColumn
        {
            get
            {
                return Settings.SectorTimesColumn;
            }
            set
            {
                Settings.SectorTimesColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }
        /// <summary>
        /// Visibility setters follow the same store, republish and save order, but they refresh
        /// only their own delegate.
        /// </summary>
        public bool PitInfoVisible
        {
            get
            {
                return Settings.PitInfoVisible;
            }
            set
            {
                Settings.PitInfoVisible = value;
                UpdatePitInfoVisibleProperty();
                SaveSettings();
            }
        }

        public bool ClubnameVisible
        {
            get
            {
                return Settings.ClubnameVisible;
            }
            set
            {
                Settings.ClubnameVisible = value;
                UpdateClubnameVisibleProperty();
                SaveSettings();
            }
        }

        public bool LapNumberVisible
        {
            get
            {
                return Settings.LapNumberVisible;
            }
            set
            {
                Settings.LapNumberVisible = value;
                UpdateLapNumberVisibleProperty();
                SaveSettings();
            }
        }

        public int PitInfoColumn
        {
            get
            {
                return Settings.PitInfoColumn;
            }
            set
            {
                Settings.PitInfoColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int ClubnameColumn
        {
            get
            {
                return Settings.ClubnameColumn;
            }
            set
            {
                Settings.ClubnameColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }

        public int LapNumberColumn
        {
            get
            {
                return Settings.LapNumberColumn;
            }
            set
            {
                Settings.LapNumberColumn = value;
                UpdateColumnProperties();
                SaveSettings();
            }
        }
        /// <summary>
        /// Registers the column numbers as Xtra.*Column properties. Each lambda reads Settings when
        /// it is invoked rather than capturing the current number, so calling this again only
        /// re-registers the same twelve names.
        /// </summary>
        public void UpdateColumnProperties()
        {
            this.AttachDelegate("Xtra.CarNumbersColumn", () => Settings.CarNumbersColumn);
            this.AttachDelegate("Xtra.CarImagesColumn", () => Settings.CarImagesColumn);
            this.AttachDelegate("Xtra.TiresColumn", () => Settings.TiresColumn);
            this.AttachDelegate("Xtra.RatingsColumn", () => Settings.RatingsColumn);
            this.AttachDelegate("Xtra.DriverNamesColumn", () => Settings.DriverNamesColumn);
            this.AttachDelegate("Xtra.DeltaGapColumn", () => Settings.DeltaGapColumn);
            this.AttachDelegate("Xtra.BestLapColumn", () => Settings.BestLapColumn);
            this.AttachDelegate("Xtra.LastLapColumn", () => Settings.LastLapColumn);
            this.AttachDelegate("Xtra.SectorTimesColumn", () => Settings.SectorTimesColumn);

            this.AttachDelegate("Xtra.PitInfoColumn", () => Settings.PitInfoColumn);
            this.AttachDelegate("Xtra.ClubnameColumn", () => Settings.ClubnameColumn);
            this.AttachDelegate("Xtra.LapNumberColumn", () => Settings.LapNumberColumn);
        }

        /// <summary>
        /// Left empty: everything this plugin publishes comes from the iRacing SDK callbacks or
        /// from Settings, not from SimHub's GameData.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // SimHub-spezifische Datenupdates (falls benötigt)
        }
        /// <summary>
        /// Connection events are only logged. No dictionaries are reset here, so the last session's
        /// values stay published after a disconnect.
        /// </summary>
        private void OnConnected()
        {
            SimHub.Logging.Current.Info("XtraPlugin: iRacing connected.");
        }

        private void OnDisconnected()
        {
            SimHub.Logging.Current.Info("XtraPlugin: iRacing connection ended.");
        }

        /// <summary>
        /// Runs on every SDK telemetry callback. It rebuilds the position map from
        /// CarIdxClassPosition, then publishes an iRating per class position using the ratings
        /// gathered in OnSessionInfo.
        /// </summary>
        private void OnTelemetryUpdated()
        {
            try
            {
                // Positionsinformationen aus CarIdxClassPosition
                int[] classPositions = new int[64];
                // Reads up to 64 entries into the buffer, and count is how many the SDK reports
                // filling. A zero or negative count leaves all maps and properties untouched for
                // this tick.
                int count = irsdk.Data.GetIntArray("CarIdxClassPosition", classPositions, 0, 64);

                if (count > 0)
                {
                    // Only the reverse map is cleared, so it reflects this tick's positions alone,
                    // while classPositionsData keeps entries from earlier ticks.
                    carIdxByClassPosition.Clear();

                    for (int i = 0; i < count; i++)
                    {
                        // Array slot 0 becomes car index 1, the same +1 shift OnSessionInfo
                        // applies, so both handlers key a car alike.
                        int carIdx = i + 1; // 1-basierter Index
                        int position = classPositions[i];

                        // Non-positive positions are skipped. Example: classPositions[0] = 3
                        // stores classPositionsData[1] = 3 and carIdxByClassPosition[3] = 1.
                        if (position > 0)
                        {
                            classPositionsData[carIdx] = position;
                            carIdxByClassPosition[position] = carIdx;

                            // Positionen an SimHub übergeben
                            string positionPropertyName = $"Xtra.ClassPosition.{carIdx}";

                            // The lambda reads the dictionary live rather than the local position,
                            // and the delegate is re-registered on every tick.
                            this.AttachDelegate(positionPropertyName, () => classPositionsData[carIdx]);
                        }
                    }

                    // Für alle Autos mit bekannter Klassenposition: Rating-Werte zuweisen
                    for (int position = 1; position <= carIdxByClassPosition.Count; position++)
                    {
                        // Walks positions 1 up to the number of mapped entries. A car with no
                        // iRating entry yet, for example before the first session info, publishes
                        // 0.
                        if (carIdxByClassPosition.TryGetValue(position, out int carIdx))
                        {
                            // iRating
                            float iRating = 0f;

                            if (iRatingData.TryGetValue(carIdx, out float rating))
                            {
                                iRating = rating;
                            }

                            // iRating an SimHub übergeben
                            string iRatingPropertyName = $"Xtra.ClassPosition.{position}.iRating";
                            // iRating is a new local on each iteration, so this delegate returns
                            // the value fixed at this tick. OnSessionInfo writes the same property
                            // name from its own data.
                            this.AttachDelegate(iRatingPropertyName, () => iRating);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends this tick's update early and is only logged, so the maps may
                // be left partly rebuilt until the next tick.
                SimHub.Logging.Current.Error($"XtraPlugin Error Telemetry-Data: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on each session-info update. It rebuilds the per-driver and per-class data,
        /// publishes per-car and per-position properties, and recomputes SoF values.
        /// </summary>
        private void OnSessionInfo()
        {
            try
            {
                // A null or empty driver list leaves all previous data and properties in place.
                var drivers = irsdk.Data.SessionInfo.DriverInfo.Drivers;
                if (drivers != null && drivers.Count > 0)
                {
                    // Cleared before refilling, so drivers who left the session drop out of the
                    // class lists and SoF.
                    iRatingData.Clear();
                    safetyRatingData.Clear();
                    carClassData.Clear();
                    driversByClass.Clear();

                    // Namen und Startnummern zwischenspeichern
                    var driverNames = new Dictionary<int, string>();
                    var carNumbers = new Dictionary<int, string>();

                    foreach (var driver in drivers)
                    {
                        // SDK car index 0 becomes key 1, matching the +1 shift in
                        // OnTelemetryUpdated.
                        int carIdx = driver.CarIdx + 1; // SimHub ist 1-basiert
                        float iRating = driver.IRating;
                        string safetyRating = driver.LicString;
                        string name = driver.UserName;
                        string carNumber = driver.CarNumber;
                        string carClass = driver.CarClassShortName;

                        iRatingData[carIdx] = iRating;

                        // Name und Startnummer speichern
                        driverNames[carIdx] = name;
                        carNumbers[carIdx] = carNumber;

                        // Fahrerdaten nach Klassen gruppieren
                        carClassData[carIdx] = carClass;

                        // A driver with a null or empty class is still recorded in carClassData,
                        // but joins no class group, so it counts toward no SoF or DriverCount.
                        if (!string.IsNullOrEmpty(carClass))
                        {
                            if (!driversByClass.ContainsKey(carClass))
                            {
                                driversByClass[carClass] = new List<int>();
                            }
                            driversByClass[carClass].Add(carIdx);
                        }

                        // Properties an SimHub übergeben
                        string iRatingProperty = $"Xtra.iRating.{carIdx}";
                        string safetyRatingProperty = $"Xtra.SafetyRating.{carIdx}";
                        string carClassProperty = $"Xtra.CarClass.{carIdx}";

                        // When ratings are hidden they are published as 0 and an empty string.
                        // That choice is fixed when this event runs, so toggling RatingsVisible
                        // only shows here on the next session info.
                        if (Settings.RatingsVisible)
                        {
                            this.AttachDelegate(iRatingProperty, () => iRating);
                            this.AttachDelegate(safetyRatingProperty, () => safetyRating);
                        }
                        else
                        {
                            this.AttachDelegate(iRatingProperty, () => 0f);
                            this.AttachDelegate(safetyRatingProperty, () => string.Empty);
                        }

                        this.AttachDelegate(carClassProperty, () => carClass);

                        SimHub.Logging.Current.Info($"XtraPlugin: Driver {carIdx} iRating={iRating:F1}, SafetyRating={safetyRating}, Class={carClass}");
                    }

                    // Must run after the loop, because it reads the driversByClass and iRatingData
                    // just rebuilt.
                    UpdateSoFValues();
                    // Fahrernamen nach Klassenpositionen und Startnummern anzeigen
                    foreach (var posEntry in carIdxByClassPosition)
                    {
                        // carIdxByClassPosition comes from the latest telemetry tick. Before the
                        // first tick it is empty, so no per-position name, number or class is
                        // published.
                        int position = posEntry.Key;
                        int carIdx = posEntry.Value;

                        if (iRatingData.TryGetValue(carIdx, out float iRating))
                        {
                            // Republishes the position's iRating with the fresh session value; the
                            // next telemetry tick overwrites the same name again.
                            this.AttachDelegate($"Xtra.ClassPosition.{position}.iRating", () => iRating);
                        }

                        if (driverNames.TryGetValue(carIdx, out string name))
                        {
                            this.AttachDelegate($"Xtra.ClassPosition.{position}.Name", () => name);
                        }

                        if (carNumbers.TryGetValue(carIdx, out string number))
                        {
                            this.AttachDelegate($"Xtra.ClassPosition.{position}.Number", () => number);
                        }

                        if (carClassData.TryGetValue(carIdx, out string carClass))
                        {
                            this.AttachDelegate($"Xtra.ClassPosition.{position}.CarClass", () => carClass);
                        }
                    }

                    // Vorhandene CarClasses an SimHub übergeben für DropDown-Auswahl
                    var uniqueClasses = driversByClass.Keys.ToList();
                    // A snapshot of class names in the order the dictionary yields them. The
                    // delegate returns this same list until the next session info replaces it.
                    this.AttachDelegate("Xtra.CarClasses", () => uniqueClasses);

                    // Klassengrößen an SimHub übergeben
                    foreach (var classEntry in driversByClass)
                    {
                        // Spaces and hyphens become underscores in the property name, so class
                        // "GT3 Pro-Am" gives Xtra.DriverCount.GT3_Pro_Am.
                        string classPropertyName = classEntry.Key.Replace(" ", "_").Replace("-", "_");
                        int driverCount = classEntry.Value.Count;

                        this.AttachDelegate($"Xtra.DriverCount.{classPropertyName}", () => driverCount);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part-way through leaves the dictionaries partly rebuilt and is only
                // logged.
                SimHub.Logging.Current.Error($"XtraPlugin Error iRacing-Data: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the SDK and drops the reference. A later call finds it null and only logs.
        /// </summary>
        public void End(PluginManager pluginManager)
        {
            if (irsdk != null)
            {
                irsdk.Stop();
                irsdk = null;
            }

            SimHub.Logging.Current.Info("XtraPlugin: Plugin ended.");
        }
        /// <summary>
        /// For each class, turns the members' iRatings into integers, passes them to SoFCalculator
        /// and publishes the result with a class index and name. It then stores all SoF values in
        /// Settings and saves them.
        /// </summary>
        private void UpdateSoFValues()
        {
            try
            {
                classSOFValues.Clear();

                List<string> classKeys = driversByClass.Keys.ToList();
                // Sorting fixes the 1-based class index regardless of driver order: classes LMP2
                // and GT3 sort to GT3 = 1 and LMP2 = 2.
                classKeys.Sort();

                int classIndex = 1;
                foreach (var carClass in classKeys)
                {
                    List<int> driverIndices = driversByClass[carClass];

                    List<int> driverIRatings = new List<int>();
                    foreach (int driverIndex in driverIndices)
                    {
                        if (iRatingData.TryGetValue(driverIndex, out float iRating))
                        {
                            // Each rating is rounded and then clamped to 0..9999: 1523.6 becomes
                            // 1524, a negative value becomes 0 and 12000 becomes 9999.
                            int intRating = (int)Math.Round(iRating);

                            // Überprüfe auf ungültige Werte
                            intRating = Math.Max(0, Math.Min(intRating, 9999));

                            driverIRatings.Add(intRating);
                        }
                    }

                    double sof = 0.0;
                    // A class whose drivers have no rating entries keeps 0.0 without calling the
                    // calculator.
                    if (driverIRatings.Any())
                    {
                        try
                        {
                            // The result is clamped to the same 0..9999 range. An exception from
                            // the calculator sets 0.0 for that class only, so the other classes
                            // still get values.
                            sof = SoFCalculator.CalculateSoF(driverIRatings);

                            // Sicherstellen, dass der Wert im erwarteten Bereich liegt
                            sof = Math.Min(Math.Max(sof, 0.0), 9999.0);
                        }
                        catch (Exception ex)
                        {
                            SimHub.Logging.Current.Error($"Fehler bei SoF-Berechnung für Klasse {carClass}: {ex.Message}");
                            sof = 0.0;
                        }
                    }

                    classSOFValues[carClass] = sof;

                    // The property name takes the current classIndex right away. The lambda looks
                    // the class up in classSOFValues when read, instead of returning the sof
                    // local.
                    this.AttachDelegate($"Xtra.SoF.{classIndex}", () =>
                        classSOFValues.ContainsKey(carClass) ? classSOFValues[carClass] : 0.0);

                    // Aktualisierte Delegates für Klassennamen pro Index
                    int capturedClassIndex = classIndex; // Lokale Kopie für den Lambda-Ausdruck
                    // Maps the underscored class name back to its index, for example
                    // Xtra.ClassIndex.GT3_Pro_Am.
                    this.AttachDelegate($"Xtra.ClassIndex.{carClass.Replace(" ", "_").Replace("-", "_")}", () => capturedClassIndex);
                    this.AttachDelegate($"Xtra.ClassName.{classIndex}", () => carClass);

                    SimHub.Logging.Current.Info($"XtraPlugin: SoF für Klasse {carClass} (Index {classIndex}) berechnet: {sof:F1}");

                    classIndex++;
                }

                // Anzahl der Klassen für den DataRepeater
                this.AttachDelegate("Xtra.ClassCount", () => classKeys.Count);

                // Speichern für eventuelle Konfigurationen
                Settings.ClassSoFValues = new Dictionary<string, double>(classSOFValues);
                // The SoF values live in the settings object, so the whole object is saved on
                // every session-info update.
                SaveSettings();
            }
            catch (Exception ex)
            {
                // An exception part-way through leaves the earlier classes published and skips the
                // save.
                SimHub.Logging.Current.Error($"XtraPlugin Error bei SoF-Berechnung: {ex.Message}");
            }
        }
        /// <summary>
        /// Color setters store the color, re-register its R, G, B, A and Hex properties and then
        /// save.
        /// </summary>
        public Color ThemeColor
        {
            get
            {
                return Settings.ThemeColor;
            }
            set
            {
                Settings.ThemeColor = value;
                UpdateThemeColorProperties();
                SaveSettings();
            }
        }
        public Color TractionControlGainColor
        {
            get
            {
                return Settings.TractionControlGainColor;
            }
            set
            {
                Settings.TractionControlGainColor = value;
                UpdateTractionControlGainColorProperties();
                SaveSettings();
            }
        }

        public Color TractionControlSlipColor
        {
            get
            {
                return Settings.TractionControlSlipColor;
            }
            set
            {
                Settings.TractionControlSlipColor = value;
                UpdateTractionControlSlipColorProperties();
                SaveSettings();
            }
        }

        public Color TractionControlCutColor
        {
            get
            {
                return Settings.TractionControlCutColor;
            }
            set
            {
                Settings.TractionControlCutColor = value;
                UpdateTractionControlCutColorProperties();
                SaveSettings();
            }
        }

        public Color ABSColor
        {
            get
            {
                return Settings.ABSColor;
            }
            set
            {
                Settings.ABSColor = value;
                UpdateABSColorProperties();
                SaveSettings();
            }
        }

        public Color DRSColor
        {
            get
            {
                return Settings.DRSColor;
            }
            set
            {
                Settings.DRSColor = value;
                UpdateDRSColorProperties();
                SaveSettings();
            }
        }
        /// <summary>
        /// Publishes a fixed list of positions 1 to 20 for a data repeater, whatever the number of
        /// cars in the session.
        /// </summary>
        private void UpdateRepeaterItemsProperty()
        {
            List<int> positions = new List<int>();
            for (int i = 1; i <= 20; i++) {
                positions.Add(i);
            }
            this.AttachDelegate("Xtra.DataRepeaterItems", () => positions);
        }

        /// <summary>
        /// The channel delegates read Settings live, but the hex string is computed once here, so
        /// it changes only when this method runs again, as the ThemeColor setter does. Alpha is
        /// left out of the hex: R=255, G=128, B=0 gives #FF8000.
        /// </summary>
        private void UpdateThemeColorProperties()
        {
            this.AttachDelegate("Xtra.ThemeColor.R", () => Settings.ThemeColor.R);
            this.AttachDelegate("Xtra.ThemeColor.G", () => Settings.ThemeColor.G);
            this.AttachDelegate("Xtra.ThemeColor.B", () => Settings.ThemeColor.B);
            this.AttachDelegate("Xtra.ThemeColor.A", () => Settings.ThemeColor.A);

            string hexColor = $"#{Settings.ThemeColor.R:X2}{Settings.ThemeColor.G:X2}{Settings.ThemeColor.B:X2}";
            this.AttachDelegate("Xtra.ThemeColor.Hex", () => hexColor);
        }

        /// <summary>
        /// Same layout as the theme color, under the Xtra.TractionControlGain prefix; the hex
        /// string is likewise fixed until the setter calls this again.
        /// </summary>
        private void UpdateTractionControlGainColorProperties()
        {
            this.AttachDelegate("Xtra.TractionControlGain.R", () => Settings.TractionControlGainColor.R);
            this.AttachDelegate("Xtra.TractionControlGain.G", () => Settings.TractionControlGainColor.G);
            this.AttachDelegate("Xtra.TractionControlGain.B", () => Settings.TractionControlGainColor.B);
            this.AttachDelegate("Xtra.TractionControlGain.A", () => Settings.TractionControlGainColor.A);

            string hexColor = $"#{Settings.TractionControlGainColor.R:X2}{Settings.TractionControlGainColor.G:X2}{Settings.TractionControlGainColor.B:X2}";
            this.AttachDelegate("Xtra.TractionControlGain.Hex", () => hexColor);
        }

        /// <summary>
        /// Same pattern under the Xtra.TractionControlSlip prefix.
        /// </summary>
        private void UpdateTractionControlSlipColorProperties()
        {
            this.AttachDelegate("Xtra.TractionControlSlip.R", () => Settings.TractionControlSlipColor.R);
            this.AttachDelegate("Xtra.TractionControlSlip.G", () => Settings.TractionControlSlipColor.G);
            this.AttachDelegate("Xtra.TractionControlSlip.B", () => Settings.TractionControlSlipColor.B);
            this.AttachDelegate("Xtra.TractionControlSlip.A", () => Settings.TractionControlSlipColor.A);

            string hexColor = $"#{Settings.TractionControlSlipColor.R:X2}{Settings.TractionControlSlipColor.G:X2}{Settings.TractionControlSlipColor.B:X2}";
            this.AttachDelegate("Xtra.TractionControlSlip.Hex", () => hexColor);
        }

        /// <summary>
        /// Same pattern under the Xtra.TractionControlCut prefix.
        /// </summary>
        private void UpdateTractionControlCutColorProperties()
        {
            this.AttachDelegate("Xtra.TractionControlCut.R", () => Settings.TractionControlCutColor.R);
            this.AttachDelegate("Xtra.TractionControlCut.G", () => Settings.TractionControlCutColor.G);
            this.AttachDelegate("Xtra.TractionControlCut.B", () => Settings.TractionControlCutColor.B);
            this.AttachDelegate("Xtra.TractionControlCut.A", () => Settings.TractionControlCutColor.A);

            string hexColor = $"#{Settings.TractionControlCutColor.R:X2}{Settings.TractionControlCutColor.G:X2}{Settings.TractionControlCutColor.B:X2}";
            this.AttachDelegate("Xtra.TractionControlCut.Hex", () => hexColor);
        }

        /// <summary>
        /// Same pattern under the Xtra.ABS prefix.
        /// </summary>
        private void UpdateABSColorProperties()
        {
            this.AttachDelegate("Xtra.ABS.R", () => Settings.ABSColor.R);
            this.AttachDelegate("Xtra.ABS.G", () => Settings.ABSColor.G);
            this.AttachDelegate("Xtra.ABS.B", () => Settings.ABSColor.B);
            this.AttachDelegate("Xtra.ABS.A", () => Settings.ABSColor.A);

            string hexColor = $"#{Settings.ABSColor.R:X2}{Settings.ABSColor.G:X2}{Settings.ABSColor.B:X2}";
            this.AttachDelegate("Xtra.ABS.Hex", () => hexColor);
        }

        /// <summary>
        /// Same pattern under the Xtra.DRS prefix.
        /// </summary>
        private void UpdateDRSColorProperties()
        {
            this.AttachDelegate("Xtra.DRS.R", () => Settings.DRSColor.R);
            this.AttachDelegate("Xtra.DRS.G", () => Settings.DRSColor.G);
            this.AttachDelegate("Xtra.DRS.B", () => Settings.DRSColor.B);
            this.AttachDelegate("Xtra.DRS.A", () => Settings.DRSColor.A);

            string hexColor = $"#{Settings.DRSColor.R:X2}{Settings.DRSColor.G:X2}{Settings.DRSColor.B:X2}";
            this.AttachDelegate("Xtra.DRS.Hex", () => hexColor);
        }

        public bool CarNumbersVisible
        {
            get
            {
                return Settings.CarNumbersVisible;
            }
            set
            {
                Settings.CarNumbersVisible = value;
                UpdateCarNumbersVisibleProperty();
                SaveSettings();
            }
        }

        private void UpdateCarNumbersVisibleProperty()
        {
            this.AttachDelegate("Xtra.CarNumbersVisible", () => Settings.CarNumbersVisible);
        }

        public bool CarImagesVisible
        {
            get
            {
                return Settings.CarImagesVisible;
            }
            set
            {
                Settings.CarImagesVisible = value;
                UpdateCarImagesVisibleProperty();
                SaveSettings();
            }
        }

        private void UpdateCarImagesVisibleProperty()
        {
            this.AttachDelegate("Xtra.CarImagesVisible", () => Settings.CarImagesVisible);
        }

        /// <summary>
        /// Changing this only re-registers the flag. The per-driver rating values follow it at the
        /// next session info.
        /// </summary>
        public bool RatingsVisible
        {
            get
            {
                return Settings.RatingsVisible;
            }
            set
            {
                Settings.RatingsVisible = value;
                UpdateRatingsVisibleProperty();
                SaveSettings();
            }
        }

        private void UpdateRatingsVisibleProperty()
        {
            this.AttachDelegate("Xtra.RatingsVisible", () => Settings.RatingsVisible);
        }

        public bool TiresVisible
        {
            get
            {
                return Settings.TiresVisible;
            }
            set
            {
                Settings.TiresVisible = value;
                UpdateTiresVisibleProperty();
                SaveSettings();
            }
        }

        private void UpdateTiresVisibleProperty()
        {
            this.AttachDelegate("Xtra.TiresVisible", () => Settings.TiresVisible);
        }

        private void UpdatePitInfoVisibleProperty()
        {
            this.AttachDelegate("Xtra.PitInfoVisible", () => Settings.PitInfoVisible);
        }

        private void UpdateClubnameVisibleProperty()
        {
            this.AttachDelegate("Xtra.ClubnameVisible", () => Settings.ClubnameVisible);
        }

        private void UpdateLapNumberVisibleProperty()
        {
            this.AttachDelegate("Xtra.LapNumberVisible", () => Settings.LapNumberVisible);
        }

        public bool DriverNamesVisible
        {
            get
            {
                return Settings.DriverNamesVisible;
            }
            set
            {
                Settings.DriverNamesVisible = value;
                UpdateDriverNamesVisibleProperty();
                SaveSettings();
            }
        }

        public bool DeltaGapVisible
        {
            get
            {
                return Settings.DeltaGapVisible;
            }
            set
            {
                Settings.DeltaGapVisible = value;
                UpdateDeltaGapVisibleProperty();
                SaveSettings();
            }
        }

        public bool BestLapVisible
        {
            get
            {
                return Settings.BestLapVisible;
            }
            set
            {
                Settings.BestLapVisible = value;
                UpdateBestLapVisibleProperty();
                SaveSettings();
            }
        }

        public bool LastLapVisible
        {
            get
            {
                return Settings.LastLapVisible;
            }
            set
            {
                Settings.LastLapVisible = value;
                UpdateLastLapVisibleProperty();
                SaveSettings();
            }
        }

        public bool SectorTimesVisible
        {
            get
            {
                return Settings.SectorTimesVisible;
            }
            set
            {
                Settings.SectorTimesVisible = value;
                UpdateSectorTimesVisibleProperty();
                SaveSettings();
            }
        }

        private void UpdateDriverNamesVisibleProperty()
        {
            this.AttachDelegate("Xtra.DriverNamesVisible", () => Settings.DriverNamesVisible);
        }

        private void UpdateDeltaGapVisibleProperty()
        {
            this.AttachDelegate("Xtra.DeltaGapVisible", () => Settings.DeltaGapVisible);
        }

        private void UpdateBestLapVisibleProperty()
        {
            this.AttachDelegate("Xtra.BestLapVisible", () => Settings.BestLapVisible);
        }

        private void UpdateLastLapVisibleProperty()
        {
            this.AttachDelegate("Xtra.LastLapVisible", () => Settings.LastLapVisible);
        }

        private void UpdateSectorTimesVisibleProperty()
        {
            this.AttachDelegate("Xtra.SectorTimesVisible", () => Settings.SectorTimesVisible);
        }

        public bool MulticlassVisible
        {
            get
            {
                return Settings.MulticlassVisible;
            }
            set
            {
                Settings.MulticlassVisible = value;
                UpdateMulticlassVisibleProperty();
                SaveSettings();
            }
        }

        /// <summary>
        /// Besides republishing the flag, queues SettingsChanged on the UI thread with BeginInvoke.
        /// The event therefore runs after the caller returns, and listeners update their bindings
        /// on the dispatcher thread.
        /// </summary>
        private void UpdateMulticlassVisibleProperty()
        {
            this.AttachDelegate("Xtra.MulticlassVisible", () => Settings.MulticlassVisible);

            // XAML-Bindung aktualisieren
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    SimHub.Logging.Current.Info($"XtraPlugin: Firing SettingsChanged event");
                    SettingsChanged?.Invoke(this, EventArgs.Empty);
                }));
            }
            catch (Exception ex)
            {
                // Only errors raised while queuing land here; exceptions thrown later by handlers
                // on the dispatcher are not caught by this block.
                SimHub.Logging.Current.Error($"XtraPlugin: Error firing SettingsChanged event: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike the other setters, this does nothing when the value is unchanged. It also saves
        /// before announcing the change.
        /// </summary>
        public bool MapVisible
        {
            get => Settings.MapVisible;
            set
            {
                if (Settings.MapVisible != value)
                {
                    Settings.MapVisible = value;
                    UpdateMapVisibleProperty();
                    SaveSettings();
                    NotifySettingsChanged();
                }
            }
        }

        private void UpdateMapVisibleProperty()
        {
            this.AttachDelegate("Xtra.MapVisible", () => Settings.MapVisible);
            SimHub.Logging.Current.Info($"XtraPlugin: Attached/Updated delegate Xtra.MapVisible, current value: {Settings.MapVisible}");
        }

        /// <summary>
        /// Queues SettingsChanged the same way UpdateMulticlassVisibleProperty does, but does
        /// nothing when no WPF Application exists.
        /// </summary>
        private void NotifySettingsChanged()
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SimHub.Logging.Current.Info($"XtraPlugin: Firing SettingsChanged event");
                    SettingsChanged?.Invoke(this, EventArgs.Empty);
                }));
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error($"XtraPlugin: Error firing SettingsChanged event: {ex.Message}");
            }
        }
        /// <summary>
        /// Writes the whole Settings object under the same key Init reads it from, so the two names
        /// must match.
        /// </summary>
        public void SaveSettings()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Creates a new control on each call and hands it this plugin, so the control can read and
        /// set the properties above.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            var control = new XtraControl();
            control.SetPlugin(this);
            return control;
        }
    }
}
