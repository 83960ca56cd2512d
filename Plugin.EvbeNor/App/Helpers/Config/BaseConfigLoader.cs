/*
 * Loads and saves one XML configuration object per subclass, which supplies the two file names and
 * a default instance. Load looks first for the user file in the host's configs directory, then for
 * a base file next to the plugin assembly, and finally falls back to the default. Whenever the
 * user file was missing, the chosen config is written there through Save, so the next Load finds
 * it. A parse error falls back to the default and leaves the file untouched.
 */
#region using

using System.IO;
using System.Reflection;
using System.Text;
using Plugin.EvbeNor.App.Extensions;
using Serilog;

#endregion

namespace Plugin.EvbeNor.App.Helpers.Config
{
    public abstract class BaseConfigLoader<TConfig>
        where TConfig : class
    {
        protected abstract string BaseConfigFileName { get; }

        protected abstract string ConfigFileName { get; }

        protected abstract TConfig GetDefaultConfig();

        protected virtual string GetConfigAsString(TConfig config) => config.ToXml();

        /// <summary>
        /// On any deserialization error the default is returned and the unreadable file stays as it
        /// is, because nothing here saves.
        /// </summary>
        protected virtual TConfig GetConfigAsObject(string config)
        {
            try
            {
                return config.FromXml<TConfig>();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Произошла ошибка при конвертации конфига из XML формата: {ErrorMessasge}", ex.Message);
                return GetDefaultConfig();
            }
        }

        protected virtual string GetBaseConfigFilePath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                BaseConfigFileName);
        }

        protected virtual string GetConfigFilePath()
        {
            return Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
        }

        public virtual TConfig Load()
        {
            var config = this.GetDefaultConfig();

            try
            {
                var filePath = this.GetConfigFilePath();
                if (File.Exists(filePath))
                {
                    // Assigning before returning lets the finally block log the loaded object
                    // rather than the default.
                    return config = this.GetConfigAsObject(File.ReadAllText(filePath));
                }

                // The base file acts as a shipped template: it is read only while no user file
                // exists, and the Save below copies it into the configs directory.
                var baseFilePath = this.GetBaseConfigFilePath();
                if (File.Exists(baseFilePath))
                {
                    config = this.GetConfigAsObject(File.ReadAllText(baseFilePath));
                    this.Save(config);
                    return config;
                }

                this.Save(config);
                return config;
            }
            finally
            {
                // Runs on every exit, including when a path lookup or file read throws; in that
                // case the default is logged and the exception still propagates.
                Log.Information("Загружена локальная конфигурация {Name}: {@Config}", ConfigFileName, config);
            }
        }

        public virtual void Save(TConfig config)
        {
            // Overwrites the whole file; the configs directory must already exist, otherwise
            // WriteAllText throws.
            File.WriteAllText(this.GetConfigFilePath(), config.ToXml(), Encoding.UTF8);
            Log.Information("Локальная конфигурация {Name} сохранена: {@Config}", ConfigFileName, config);
        }
    }
}
