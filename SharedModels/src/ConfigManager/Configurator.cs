/*
 * Keeps the parsed settings in Config and swaps in a freshly loaded copy whenever the watched file
 * changes. Callers register a property selector through OnPropertyChanged; on each reload, under a
 * lock, every selector's value is compared between the old and the new copy, and a differing value
 * is pushed to its observable. A file that fails to load leaves the previous Config in place and
 * raises OnConfigError; a failing handler is reported the same way without stopping the others.
 */
using ConfigManager.Entites;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reactive.Subjects;
using System.Threading;

namespace ConfigManager
{
    /// <summary>
    /// Loads a JSON settings file into T and reloads it when the file changes on disk; each
    /// OnPropertyChanged observable gets a property's new value when it differs after a reload.
    /// </summary>
    public class Configurator<T> : IDisposable where T : class
    {
        private readonly string _path;
        private readonly object _lock = new object();
        private readonly List<Action<T, T>> _comparers = new List<Action<T, T>>();
        private FileSystemWatcher _watcher;

        public event EventHandler<LogRecordEntity> OnConfigError;
        public event EventHandler<LogRecordEntity> OnDebugLog;

        public Configurator(string path)
        {
            // A full path, so the watcher's directory is known even when a relative name is
            // passed.
            _path = Path.GetFullPath(path);
            // The first load has no catch: a missing or unparsable file makes the constructor
            // throw.
            Config = Load();
            // Filtering on the file name means only events for this one file trigger reloads.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
            };
            _watcher.Changed += OnFileChanged;
            _watcher.Created += OnFileChanged;
            _watcher.Renamed += OnFileChanged;
            _watcher.EnableRaisingEvents = true;
        }

        public T Config { get; private set; }

        /// <summary>
        /// The selector is compiled once. Subject replays nothing, so a subscriber sees only
        /// changes from reloads after it subscribes: for a ConnectorName selector, a reload that
        /// keeps the name pushes nothing, and one that changes it pushes the new name.
        /// </summary>
        public IObservable<TProperty> OnPropertyChanged<TProperty>(Expression<Func<T, TProperty>> property)
        {
            var read = property.Compile();
            var subject = new Subject<TProperty>();
            lock (_lock)
            {
                _comparers.Add((oldConfig, newConfig) =>
                {
                    var newValue = read(newConfig);
                    // object.Equals uses the property type's own equality; a reference type
                    // without an override compares as a reference, so a freshly deserialized value
                    // always counts as changed.
                    if (!Equals(read(oldConfig), newValue))
                    {
                        subject.OnNext(newValue);
                    }
                });
            }

            return subject;
        }

        /// <summary>
        /// Reloads the file now; the watcher calls this on every change.
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                T newConfig;
                try
                {
                    newConfig = Load();
                }
                catch (Exception e)
                {
                    OnConfigError?.Invoke(this, new LogRecordEntity { Message = $"Could not reload '{_path}'", SourceName = nameof(Configurator<T>), Exception = e });
                    return;
                }

                OnDebugLog?.Invoke(this, new LogRecordEntity { Message = $"Reloaded '{_path}'", SourceName = nameof(Configurator<T>) });
                var oldConfig = Config;
                // Config is swapped before the comparers run, so subscribers that read Config
                // already see the new values.
                Config = newConfig;
                // The lock is reentrant, so a handler on this thread could call OnPropertyChanged
                // and add to _comparers; iterating a copy keeps that from breaking the loop.
                foreach (var compare in _comparers.ToArray())
                {
                    try
                    {
                        compare(oldConfig, newConfig);
                    }
                    catch (Exception e)
                    {
                        OnConfigError?.Invoke(this, new LogRecordEntity { Message = "A property change handler failed", SourceName = nameof(Configurator<T>), Exception = e });
                    }
                }
            }
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Editors write in several steps; the file is read once they are done.
            Thread.Sleep(200);
            // A single save can raise several events, each of which reloads; the lock runs them
            // one after another, and a reload that finds no differences pushes nothing.
            Reload();
        }

        private T Load()
        {
            // Empty text or a literal null deserializes to null, which becomes an exception here
            // that Reload reports instead of storing a null Config.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(_path)) ?? throw new InvalidDataException($"'{_path}' is empty");
        }

        public void Dispose()
        {
            // Disposing stops further reloads; the subjects returned by OnPropertyChanged are not
            // completed.
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
