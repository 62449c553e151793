/*
 * Keeps a single tool setting in its own file, set up the same way as the other settings classes.
 * Its overrides keep nothing in memory between calls. Every write reloads the file before applying
 * the change. A read reloads only when the in-memory items are empty. Both then clear the items.
 */
using System.IO;
using System.Security.AccessControl;
using System.Runtime.CompilerServices;
using talnenia.Controller;

namespace talnenia.Common
{
    public class ToolData : BaseSettings
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ToolData() : base()
        {
            FileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.ToolDataFileName);
            CreateMutex("Global\\" + ControllerConstants.ToolDataFileName);

            Items = ReadData();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override T GetProperty<T>(T defValue, [CallerMemberName] string propertyName = null)
        {
            // After any earlier call has cleared Items, this reload makes each read see the file's
            // current contents.
            if(Items.Count == 0)
            {
                Items = ReadData();
            }

            T values = base.GetProperty(defValue, propertyName);
            // Clearing after the read forces the next access to go back to the file instead of
            // using a stale copy.
            Items.Clear();

            return values;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetProperty<T>(T value, [CallerMemberName] string propertyName = null)
        {
            // Reloading first means the change is applied on top of what is in the file now, not
            // on what was loaded at construction.
            Items = ReadData();
            base.SetProperty<T>(value, propertyName);
            Items.Clear();
        }

        public string SOSnapshot
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                SetProperty(value);
            }
        }
    }
}
