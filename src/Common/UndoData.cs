/*
 * Holds undo entries as timestamp-keyed strings in their own settings file. Add stores through
 * SetProperty. Remove and Clear change the in-memory items and then call SaveData. GetAt reloads
 * from the file when memory is empty and returns an entry as a key/value pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Runtime.CompilerServices;
using talnenia.Controller;

namespace talnenia.Common
{
    public class UndoData : BaseSettings
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UndoData() : base()
        {
            FileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.UndoFileName);
            CreateMutex("Global\\" + ControllerConstants.UndoFileName);

            Items = ReadData();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(string timeStamp, string data)
        {
            // The timestamp is passed as the key in place of a property name, so each entry is
            // stored under its timestamp.
            SetProperty(data, timeStamp);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Remove(string key)
        {
            // The file is written only when the key was present; removing a missing key changes
            // nothing and returns false.
            bool result = Items.Remove(key);
            if (result)
                SaveData(Items);
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            // Empties the in-memory copy and the file, so GetAt finds nothing to reload.
            Items.Clear();
            SaveData(Items);
        }

        public int Count
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Counts only what is in memory and does not reload, unlike GetAt.
                return Items.Count;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Tuple<string, string> GetAt(int index)
        {
            try
            {
                if (Items.Count == 0)
                {
                    Items = ReadData();
                }
                // ElementAt throws for an index below zero or at or past Count. A stored value
                // that is not a string makes the cast fail. Either case reaches the catch and
                // yields null.
                var item = Items.ElementAt(index);
                return new Tuple<string, string>(item.Key, (string)item.Value);
            }
            catch
            {
                return null;
            }
        }
    }
}
