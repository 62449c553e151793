/*
 * Keeps a set of named application settings in a file under the application data folder, shared
 * through a mutex whose name comes from the same file-name constant. The constructor sets the
 * path, creates the mutex and then loads the stored items. Each property passes a default to
 * GetProperty or a value to SetProperty and gives no key. Through CallerMemberName, the key is the
 * property's own name. Many properties have only a setter, so this class writes them but cannot
 * read them back.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Runtime.CompilerServices;
using talnenia.Controller;

namespace talnenia.Common
{
    public class AppData : BaseSettings
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AppData() : base()
        {
            // The file name constant also builds the mutex name below, so the lock name follows
            // the file it guards.
            FileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.AppDataFileName);
            // The "Global\\" prefix is the Windows object-name form that makes the named object
            // visible across sessions rather than only in the current one.
            CreateMutex("Global\\" + ControllerConstants.AppDataFileName);

            // ReadData takes no path argument, so it runs only after FileName and the mutex are
            // set up above.
            Items = ReadData();
        }

        /// <summary>
        /// Write-only: the value is stored under the key "ProductVersion", and this class has no
        /// getter to read it back.
        /// </summary>
        public string ProductVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }


        /// <summary>
        /// When no stored value exists, the getter reports true.
        /// </summary>
        public bool FirstTimeUse
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(true);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        /// <summary>
        /// Defaults to true when nothing is stored, the same as FirstTimeUse.
        /// </summary>
        public bool IsEmailActivation
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(true);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        /// <summary>
        /// DateTime.MinValue is the value returned when nothing is stored, so callers can tell
        /// "never updated" from any real time.
        /// </summary>
        public DateTime AVDefsUpdateTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(DateTime.MinValue);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public DateTime EntitlementUpdateTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(DateTime.MinValue);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        /// <summary>
        /// Reads 0 when no code has been stored.
        /// </summary>
        public int ActivationErrorCode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(0);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public string OldLanguage
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public string Language
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public string Entitlement
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public string SDKProfile
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public string SDKProfileId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue until a date has been stored.
        /// </summary>
        public DateTime ProductUpdateDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(DateTime.MinValue);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        /// <summary>
        /// Defaults to true, so a missing entry reads as valid.
        /// </summary>
        public bool IsSNValid
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(true);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public string MACAddress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        /// <summary>
        /// Increasing the count takes a get followed by a set, two separate calls, so the read and
        /// the write are not done as one step.
        /// </summary>
        public int RepairCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(0);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        /// <summary>
        /// Despite its name, the value is a DateTime, stored under this exact property name as the
        /// key, with MinValue as the default.
        /// </summary>
        public DateTime ToasterNextStartDateTimeString
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(DateTime.MinValue);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        /// <summary>
        /// A DateTime with a MinValue default, not a flag, despite the name.
        /// </summary>
        public DateTime CheckForUpdate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GetProperty(DateTime.MinValue);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public string SafetyNetPrefix
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }

        public string PowerSense
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }
    }
}
