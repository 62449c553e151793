using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using talnenia.Controller;
using Newtonsoft.Json;

namespace talnenia.Common
{
    /// <summary>
    /// Settings are stored as name/value pairs, keyed by the property name passed through nameof.
    /// Each getter supplies the value returned when no pair with that name has been stored. The
    /// constructor first migrates the legacy file, saves any migrated pairs, and then reloads
    /// everything from the new file. The reload means the in-memory items always reflect what is on
    /// disk, not just what was migrated.
    /// </summary>
    public class UserData : BaseSettings
    {
        /// <summary>
        /// The setting state of the HideToolExpiryDate object.
        /// </summary>
        public string HideToolExpiryDate;

        /// <summary>
        /// The setting state of the CreditHideToolExpiryDate object.
        /// </summary>
        public string CreditHideToolExpiryDate;

        /// <summary>
        /// Custom collection used to monitor and track file names associated with locateable files which
        /// are residing outside the installation directory.  The collection has events
        /// logic used to save changes from the observable collection whenver any change occurs.  This 
        /// programmatic approach enables the capability to track collection changes because the collection does
        /// not directly expose events when deletes and additions are performed when iterating a foreach loop
        /// through the collection.
        /// </summary>
        private ObservableCollection<string> m_manuallyIncludedPaths;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserData"/> class.
        /// </summary>
        public UserData()
        {
            // Hide Tool Dates/Hints
            this.HideToolExpiryDate = ControllerConstants.DateValPositiveEleven; 
            // These two public fields are assigned in the constructor only. They are not read or
            // written through GetProperty or SetProperty.
            this.CreditHideToolExpiryDate = ControllerConstants.DateValPositiveFive;

            // Goal with the mutex is to ensure that only one thread is trying to open the file at any one
            // time.  This will ensure that any unexpected errors with dealing with the possibility of
            // someone trying to read the database in the middle of it being replaced will not cause the 
            // application to crash or the data to become corrupt.
            this.CreateMutex(@"Global\" + ControllerConstants.SettingsDatabaseName);

            // Upon start up, the settings logic requires knowing where the database file is located:
            this.FileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.SettingsDatabaseName);

            // Second, check to see if there are pre-existing settings / logic used to attempt to read the information out
            // of the UserData file and into the UserSettings file.  Then if that succeeds, this will delete the old file so
            // that this logic does not need to run when AutoClean starts up again.
            this.Items = this.ProcessLegacyUserData();

            // If the import logic is processing the LegacyUserData file, save it to disk so that the SettingsDatabaseName file
            // is created and populated with the correct name/value pairs.
            if (this.Items.Count > 0)
            {
                // Attempt to save the migrated name/value pairs.
                this.SaveData(this.Items);
            }

            // Read the SettingsDatabaseName file contents.
            this.Items = this.ReadData();
        }

        /// <summary>
        /// For QA, ticket 5204:  This method encapsulates the logic used to read an older UserData DB file, including its name/value pairs,
        /// deserialize the contents, and then return a dictionary of those name/value string pairs.  Once this method is complete, the
        /// Controller logic can determine what to do with the data -- intended to be processed through the normal SaveData() call.
        /// </summary>
        /// <returns>A dictionary of the legacy name/value pairs from the LegacyUserData DB file.</returns>
        public Dictionary<string, object> ProcessLegacyUserData()
        {
            // Initialize the results to be returned from this method
            var results = new Dictionary<string, object>();

            // WaitOne serialises the whole migration across processes, because the section below
            // can read, convert and delete the legacy file. If WaitOne throws
            // AbandonedMutexException, the calling thread still owns the mutex. That is why
            // execution continues into the finally block, and why the release there is still
            // balanced.
            try
            {
                // Lock the file access because the next section of calls have the potential to delete and/or update the file on
                // the disk.
                this.m_mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // Multi-thread handling exception catch.  This usually means that the application has crashed for some reason.
                // The operating system will release this automatically, so for now, we will just ignore and continue.
            }
            finally
            {
                // Any failure in this block is swallowed. That covers a missing or unreadable
                // file, bad JSON, a tick count outside the DateTime range, a duplicate name
                // hitting results.Add, or a failed delete. In that case every pair collected so
                // far is discarded, so nothing is saved over the current settings. The legacy
                // file stays on disk and the migration is tried again on the next start.
                try
                {
                    // Read in the contents of the UserData DB file, so that its contents can be migrated into the UserSettings DB file.
                    LegacyUserData legacyUserData = new LegacyUserData();
                    // The legacy file sits in the same AppData folder as the new settings file and
                    // differs only by name. When it does not exist, results stays empty and the
                    // constructor skips the save.
                    var legacyPathWithFile = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.UserDatabaseName);
                    if (File.Exists(legacyPathWithFile))
                    {
                        // Deserialize its contents, including prior new/value settings pairs...
                        var legacyFileContents = JsonConvert.DeserializeObject<LegacyUserData>(Utils.ReadJSONFromFile(legacyPathWithFile));

                        // Abd then transform it into the UserSettings DB format to be saved at the end of this call.
                        foreach (NameValueColumns legacyColumn in legacyFileContents.UserSettingsTable)
                        {
                            // Iterate through the LegacyUserData DB's properties...
                            foreach (var property in GetType().GetProperties())
                            {
                                // Only legacy names that exactly match a public property name on
                                // this type are carried over; the comparison is ordinal and
                                // case-sensitive. Public fields such as HideToolExpiryDate are not
                                // returned by GetProperties, so legacy entries with those names
                                // are dropped. Renaming a property here therefore stops its legacy
                                // value from migrating.
                                if (property.Name.Equals(legacyColumn.Name))
                                {
                                    // Don't include some legacy name/value pairs, which are no longer needed:
                                    if (!legacyColumn.Name.Equals(nameof(this.LastAnalyzeRunTime)))
                                    {
                                        // What a moment...  The date/time conversions (unless this is the LastAnalyzeRunTime name/value) will
                                        // need to be converted from being stored as ticks (real long number) to a date/time
                                        // value...  this will be difficult to determine.
                                        long ticksValue;
                                        // Any value that parses as a long is treated as a possible
                                        // tick count. That includes small numbers such as
                                        // combo-box indices, so the type and year checks below
                                        // are what separate them from dates. Booleans and other text fail
                                        // the parse and are copied unchanged.
                                        if (long.TryParse(legacyColumn.Value, out ticksValue))
                                        {
                                            // The tick constructor throws for negative values and
                                            // for values above DateTime.MaxValue.Ticks. Such a
                                            // throw lands in the outer catch and stops the
                                            // migration for all remaining entries.
                                            var dateTimeValue = new DateTime(ticksValue);
                                            // Year 2001 starts at 631,139,040,000,000,000 ticks,
                                            // so only numbers at or above that, for a DateTime
                                            // property, are converted to a date. They are stored
                                            // as a DateTime, so they read back the same way as
                                            // dates the new store writes. A smaller number, or
                                            // one for another property such as a long that holds
                                            // ticks, stays as its raw text. For example, an index
                                            // of 6 is 6 ticks, which falls in year 1, so it is
                                            // kept as "6".
                                            if (property.PropertyType == typeof(DateTime) && dateTimeValue.Year > 2000)
                                            {
                                                results.Add(legacyColumn.Name, dateTimeValue);
                                            }
                                            else
                                            {
                                                // This may be a Timespan value!
                                                results.Add(legacyColumn.Name, legacyColumn.Value);
                                            }
                                        }
                                        else
                                        {
                                            // This is a string or non-number value, so it was serialized in Json, but just store the value from the
                                            // name/value pair of data from the prior settings file.
                                            results.Add(legacyColumn.Name, legacyColumn.Value);
                                        }
                                    }

                                    // No need to iterata anymore when the name matches...  move onto the next
                                    // name/value pair from the legacy data.
                                    break;
                                }
                            }
                        }

                        // Delete the file so that the current logic will only run once...
                        File.Delete(legacyPathWithFile);
                    }
                }
                catch
                {
                    // Nothing we can do, so we are going to just move on--- user notification (or developer notification) is not warranted.
                    results.Clear();
                }
                finally
                {
                    // The release runs on every path: after a normal wait, after an
                    // abandoned-mutex acquisition, and after a swallowed failure. Each WaitOne is
                    // therefore paired with exactly one release.
                    this.m_mutex.ReleaseMutex();
                }
            }

            // This is the results set, which is either populated correctly if the LegacyUserData DB file exists OR it is empty and 
            // no work needs to be done...
            return results;
        }

        /// <summary>
        /// Gets or sets a value indicating whether cleaning the PC's windows registry is enabled.
        /// </summary>
        public bool IsPCCleanupRegistry
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // The default of true applies whenever the store holds no value under this name,
                // for example on a fresh install or when the name was not migrated.
                return this.GetProperty<bool>(true, nameof(IsPCCleanupRegistry));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // The value is stored under the property's own name. Renaming this property leaves
                // any previously saved value under the old key, and the getter then falls back to
                // its default.
                this.SetProperty(value, nameof(IsPCCleanupRegistry));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether cleaning the PC's internet files is enabled.
        /// </summary>
        public bool IsPCCleanupInternet
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(IsPCCleanupInternet));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(IsPCCleanupInternet));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether cleaning the PC's Windows is enabled.
        /// </summary>
        public bool IsPCCleanupWindows
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(IsPCCleanupWindows));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(IsPCCleanupWindows));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether optimizing (disk de-fragmentation) for the 
        /// systems startup position.
        /// </summary>
        public bool IsOptimizeStartup
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(IsOptimizeStartup));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(IsOptimizeStartup));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether optimizing (disk de-fragmentation) for the 
        /// system drive is enabled.
        /// </summary>
        public bool IsOptimizeSystemDrive
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(IsOptimizeSystemDrive));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(IsOptimizeSystemDrive));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether displaying the AutoClean repairs progress 
        /// window is enabled.
        /// </summary>
        public bool ShowProgressACRepairs
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(ShowProgressACRepairs));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ShowProgressACRepairs));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether displaying the AutoClean analysis progress 
        /// window is enabled.
        /// </summary>
        public bool ShowProgressACAnalysis
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Unlike the repairs progress window, this one defaults to off when no value is
                // stored.
                return this.GetProperty<bool>(false, nameof(ShowProgressACAnalysis));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ShowProgressACAnalysis));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the 'do not run between checkbox' is checked.
        /// </summary>
        public bool DontRunBetweenCheckbox
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(false, nameof(DontRunBetweenCheckbox));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DontRunBetweenCheckbox));
            }
        }

        /// <summary>
        /// Gets or sets the index to be used when the 'do not run between' end time is selected.
        /// </summary>
        public int DontRunEndIdx
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // With no stored value, both the start and end indices default to 0.
                return this.GetProperty<int>(0, nameof(DontRunEndIdx));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DontRunEndIdx));
            }
        }

        /// <summary>
        /// Gets or sets the index to be used when the 'do not run between' start time is selected.
        /// </summary>
        public int DontRunStartIdx
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<int>(0, nameof(DontRunStartIdx));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DontRunStartIdx));
            }
        }

        /// <summary>
        /// Gets or sets the index of the selected time frame frequency.
        /// </summary>
        public int TimeFrameFrequencyIndex
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // With no stored value, the frequency index defaults to 6, not 0.
                return this.GetProperty<int>(6, nameof(TimeFrameFrequencyIndex));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(TimeFrameFrequencyIndex));
            }
        }

        /// <summary>
        /// Gets or sets the last AutoClean run date and time stored in ticks.
        /// </summary>
        public long ACLastTimeRunTicks
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // A value of 0 ticks corresponds to DateTime.MinValue. It is the value returned
                // until a run time has been stored.
                return this.GetProperty<long>(0, nameof(ACLastTimeRunTicks));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ACLastTimeRunTicks));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the 'do not run on battery' checkbox is checked.
        /// </summary>
        public bool DontRunOnBatteryCheckBox
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(DontRunOnBatteryCheckBox));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DontRunOnBatteryCheckBox));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the 'do not run wake to run checkbox' is checked.
        /// </summary>
        public bool WakeACCheckbox
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(false, nameof(WakeACCheckbox));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(WakeACCheckbox));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether prompting before repairing repairs is enabled.
        /// </summary>
        public bool PromptBeforeRepair
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(PromptBeforeRepair));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(PromptBeforeRepair));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether displaying the PC Cleanup repairs completed summary window is enabled.
        /// </summary>
        public bool DisplaySummaryAfterRepair
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(DisplaySummaryAfterRepair));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DisplaySummaryAfterRepair));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to save the undo information from when the Registry tool was last run.
        /// </summary>
        public bool SaveUndoRegisrtyTool
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SaveUndoRegisrtyTool));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SaveUndoRegisrtyTool));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to save the undo information from when the Net Booster tool was last run.
        /// </summary>
        public bool SaveUndoNetBoosterTool
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SaveUndoNetBoosterTool));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SaveUndoNetBoosterTool));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to save the undo information from when the Security tool was last run.
        /// </summary>
        public bool SaveUndoSecurityTool
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SaveUndoSecurityTool));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SaveUndoSecurityTool));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show the tip overlays in PC Cleanup.
        /// </summary>
        public bool ShowHintsAndTips
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(ShowHintsAndTips));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ShowHintsAndTips));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show desktop messages in PC Cleanup.
        /// </summary>
        public bool DisplayDesktopMessages
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(DisplayDesktopMessages));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DisplayDesktopMessages));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to delete internet explorer files.
        /// </summary>
        public bool InternetFilesDelete
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(InternetFilesDelete));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(InternetFilesDelete));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to incinerate internet explorer files.
        /// </summary>
        public bool InternetFilesIncinerate
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(InternetFilesIncinerate));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(InternetFilesIncinerate));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to exclude the registry when repairing.
        /// </summary>
        public bool AutoExcludeRegistry
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(AutoExcludeRegistry));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(AutoExcludeRegistry));
            }
        }

        /// <summary>
        /// Gets or sets the last time the analysis method was run for this user.
        /// </summary>
        public DateTime LastAnalyzeRunTime
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // DateTime.MinValue is returned until a value is stored. Legacy values under this
                // name are deliberately skipped during migration, so after an upgrade this always
                // starts at MinValue.
                return this.GetProperty<DateTime>(DateTime.MinValue, nameof(LastAnalyzeRunTime));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(LastAnalyzeRunTime));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to display the cant clean overlay in the internet tool.
        /// </summary>
        public bool InternetJunkCannotCleanOverlayDontPromptAgain
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // The default here is true, unlike the other "don't prompt again" options in this
                // class, which default to false.
                return this.GetProperty<bool>(true, nameof(InternetJunkCannotCleanOverlayDontPromptAgain)); 
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(InternetJunkCannotCleanOverlayDontPromptAgain));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to display the popup when restoring files in the
        /// PC Cleanup tool.
        /// </summary>
        public bool RestoreDontPromptAgainChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(false, nameof(RestoreDontPromptAgainChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(RestoreDontPromptAgainChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to display the popup for deleting files in the
        /// PC Cleanup tool.
        /// </summary>
        public bool DeleteDontPromptAgainChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(false, nameof(DeleteDontPromptAgainChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DeleteDontPromptAgainChecked));
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the install System Shield dialog should be displayed.
        /// </summary>
        public bool ShowInstallSystemShieldDialog
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(ShowInstallSystemShieldDialog));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ShowInstallSystemShieldDialog));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the 'do not prompt about deleting args overlay' 
        /// checkbox is checked.
        /// </summary>
        public bool DSFinalConfirmationOverlayDontPromptAgainChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(false, nameof(DSFinalConfirmationOverlayDontPromptAgainChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DSFinalConfirmationOverlayDontPromptAgainChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the antivirus monitor is enabled.
        /// </summary>
        public bool SMAVMonitor
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SMAVMonitor));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SMAVMonitor));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the firewall monitor is enabled.
        /// </summary>
        public bool SMFirewallMonitor
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SMFirewallMonitor));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SMFirewallMonitor));
            }
        }

        /// <summary>
        /// Gets or sets the last ThreatUpdate Download date.
        /// </summary>
        public DateTime TUDsDownloadDate
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // DateTime.MinValue is returned until a download date is stored.
                return this.GetProperty<DateTime>(DateTime.MinValue, nameof(TUDsDownloadDate));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(TUDsDownloadDate));
            }
        }

        /// <summary>
        /// Gets or sets the last status toaster display date.
        /// </summary>
        public DateTime ToasterDisplayDate
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // DateTime.MinValue is returned until a toaster display date is stored.
                return this.GetProperty<DateTime>(DateTime.MinValue, nameof(ToasterDisplayDate));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ToasterDisplayDate));
            }
        }

        /// <summary>
        /// Sets the password that was provided by the user.
        /// </summary>
        public string ProxyPassword
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // This property is write-only. The value is only stored here and can be read back
                // only through the underlying name/value items.
                this.SetProperty(value, nameof(ProxyPassword));
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to auto detect the proxy to use for updating.
        /// </summary>
        public bool AutoDetectProxyIsChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(AutoDetectProxyIsChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(AutoDetectProxyIsChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to not use a proxy for updating.
        /// </summary>
        public bool DontUseProxyIsChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(false, nameof(DontUseProxyIsChecked)); 
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(DontUseProxyIsChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to always user a proxy as provided.
        /// </summary>
        public bool UseSpecificProxyIsChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(false, nameof(UseSpecificProxyIsChecked)); 
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(UseSpecificProxyIsChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the proxy server requires authentication.
        /// </summary>
        public bool ProxyRequiresAuthenticationChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(false, nameof(ProxyRequiresAuthenticationChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ProxyRequiresAuthenticationChecked));
            }
        }

        /// <summary>
        /// Sets the server name for the proxy that was specified by the user.
        /// </summary>
        public string ProxyServerTxt
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // This property is write-only, like the other proxy text values. Each one is
                // stored as a string exactly as given, with no validation.
                this.SetProperty(value, nameof(ProxyServerTxt));
            }
        }

        /// <summary>
        /// Sets the port used by the proxy.
        /// </summary>
        public string ProxyPortTxt
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // The port is kept as text, so nothing here checks that it is numeric or in range.
                this.SetProperty(value, nameof(ProxyPortTxt));
            }
        }

        /// <summary>
        /// Sets the user name that was provided by the user for authentication.
        /// </summary>
        public string ProxyUserNameTxt
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ProxyUserNameTxt));
            }
        }

        /// <summary>
        /// Sets the password that was provided by the user.
        /// </summary>
        public string ProxyPasswordTxt
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(ProxyPasswordTxt));
            }
        }

        /// <summary>
        /// Sets the user selected theme name.
        /// </summary>
        public string SelectedTheme
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // The theme name is write-only through this class and stored without checking that
                // such a theme exists.
                this.SetProperty(value, nameof(SelectedTheme));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use artificial intelligence 
        /// when scanning for infections.
        /// </summary>
        public bool SSUseArtificialIntelligenceIsChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SSUseArtificialIntelligenceIsChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSUseArtificialIntelligenceIsChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to display a tool tip message
        /// in the SS tray icon when it is displayed during a scan.
        /// </summary>
        public bool SSDisplayMessageInfectionFoundIsChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SSDisplayMessageInfectionFoundIsChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSDisplayMessageInfectionFoundIsChecked));
            }
        }

        /// <summary>
        /// Gets or sets whether to start Spyware Scanner at startup.
        /// </summary>
        public bool SSStartSSAtStartupIsChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SSStartSSAtStartupIsChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSStartSSAtStartupIsChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to display a tray icon from SS.
        /// </summary>
        public bool SSShowStatusIconInTrayIsChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SSShowStatusIconInTrayIsChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSShowStatusIconInTrayIsChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show progress during updates.
        /// </summary>
        public bool SSShowProgrsssDuringAVUpdatesIsChecked
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SSShowProgrsssDuringAVUpdatesIsChecked));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSShowProgrsssDuringAVUpdatesIsChecked));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to auto download updates.
        /// </summary>
        public bool SSAutoDownloadDefs
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<bool>(true, nameof(SSAutoDownloadDefs));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSAutoDownloadDefs));
            }
        }

        /// <summary>
        /// Gets or sets the first action combo box index.
        /// </summary>
        public int SSFirstActionComboBoxIdx
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<int>(0, nameof(SSFirstActionComboBoxIdx));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSFirstActionComboBoxIdx));
            }
        }

        /// <summary>
        /// Gets or sets the second action combo box index.
        /// </summary>
        public int SSSecondActionComboBoxIdx
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // The defaults of 0, 1 and 2 give the three action combo boxes different
                // selections when nothing is stored.
                return this.GetProperty<int>(1, nameof(SSSecondActionComboBoxIdx));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSSecondActionComboBoxIdx));
            }
        }

        /// <summary>
        /// Gets or sets the third action combo box index.
        /// </summary>
        public int SSThirdActionComboBoxIdx
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return this.GetProperty<int>(2, nameof(SSThirdActionComboBoxIdx));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSThirdActionComboBoxIdx));
            }
        }

        /// <summary>
        /// Gets or sets the index for the check for updates combo box.
        /// </summary>
        public int SSCheckForUpdatesIdx
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // With no stored value, the update-check index defaults to 2.
                return this.GetProperty<int>(2, nameof(SSCheckForUpdatesIdx));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSCheckForUpdatesIdx));
            }
        }

        /// <summary>
        /// Sets the checked list of drives to scan.
        /// </summary>
        public string SSSelectedDrivesList
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // The drive list is stored as one string. Any format for combining several drives
                // is left to whoever writes and reads it.
                this.SetProperty(value, nameof(SSSelectedDrivesList));
            }
        }


        /// <summary>
        /// Gets or sets the last full scan date.
        /// </summary>
        public DateTime SSFullScanDateTime
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // DateTime.MinValue is returned until a full scan date is stored.
                return this.GetProperty<DateTime>(DateTime.MinValue, nameof(SSFullScanDateTime));
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                this.SetProperty(value, nameof(SSFullScanDateTime));
            }
        }
    }
}
