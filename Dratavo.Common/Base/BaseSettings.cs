/*
 * Settings kept in an XML file: one shared instance per settings type, read from its file on first
 * use (defaults when there is none or it cannot be read) and written back by Save. A property
 * change marks the settings as changed until the next Save.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Dratavo.Logging;

namespace Dratavo.Common.Base
{
    public abstract class BaseSettings<T> : BaseClass where T : BaseSettings<T>, new()
    {
        private static readonly LogCategory Log = new LogCategory(typeof(T).Name);
        private static readonly Lazy<T> _instance = new Lazy<T>(Load, LazyThreadSafetyMode.ExecutionAndPublication);

        public static T Instance => _instance.Value;

        /// <summary>True once a property has changed since the settings were read or saved.</summary>
        [XmlIgnore]
        public bool IsDirty { get; private set; }

        /// <summary>The file the settings are kept in.</summary>
        protected abstract string FilePath { get; }

        public void Save()
        {
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                using (var stream = File.Create(FilePath))
                    new XmlSerializer(typeof(T)).Serialize(stream, this);
                IsDirty = false;
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            IsDirty = true;
            base.OnPropertyChanged(propertyName);
        }

        private static T Load()
        {
            var settings = new T();
            try
            {
                if (File.Exists(settings.FilePath))
                {
                    using (var stream = File.OpenRead(settings.FilePath))
                        settings = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Settings could not be read; the defaults are used.");
                settings = new T();
            }
            settings.IsDirty = false;
            return settings;
        }
    }
}
