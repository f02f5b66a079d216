/*
 * Runs content indexing on one low-priority background thread and keeps per-key progress so that
 * an interrupted run can resume. Start launches the worker with a state-file path and two flags,
 * and under stateSync it fills the shared state dictionary from that file when not starting over.
 * The worker copies that state and sends the Nordenex.Search.IndexAll command. It records the
 * progress reported through the command callback back into state. When the run ends, fails or is
 * aborted by Stop, the worker writes state to the file, or deletes the file if state is empty;
 * ReadState reports live progress while the thread runs and the file's contents otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;
using System.Data.SqlClient;

using Nordenex.Services;
using Nordenex.DataTypes;
using Nordenex.UI;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Services.Text;
using Nordenex.Security;
using Nordenex.DataLayer;

namespace Nordenex.Search
{
    public static class BXSearchContentIndexer
    {
        static object threadSync = new object();
        static object stateSync = new object();
        static Thread worker;
        /// <summary>
        /// Stem cache for the current run. It exists only while Process runs and is handed out only
        /// to the worker thread by TryGetStemCache.
        /// </summary>
        static Dictionary<string, BXParamsBag<string>> stemCacheDic;
        /// <summary>
        /// Progress per key: A is the reported string and B a flag. When every entry has B true
        /// after a run, the run clears state.
        /// </summary>
        static Dictionary<string, BXPair<string, bool>> state = new Dictionary<string, BXPair<string, bool>>();

        static void Process(object parameters)
        {
            try
            {
                stemCacheDic = new Dictionary<string, BXParamsBag<string>>();
                BXPair<string, BXPair<bool, bool>> preparams = (BXPair<string, BXPair<bool, bool>>)parameters;
                var recoveryState = new Dictionary<string, BXPair<string, bool>>();
                bool indexAll = preparams.B.A;
                bool dropIndex = preparams.B.B;

                // Start holds stateSync while starting the thread and loading the file, so this
                // lock waits until the recovered state is in place. With nothing recovered, the
                // run indexes everything.
                lock (stateSync)
                {
                    foreach (var s in state)
                        recoveryState.Add(s.Key, new BXPair<string, bool>(s.Value));
                    indexAll |= recoveryState.Count == 0;
                }
                try
                {
                    BXCommand command = new BXCommand("Nordenex.Search.IndexAll");
                    // The old index is dropped only when indexing everything with dropIndex set.
                    // Start(true) clears state, so with the default dropIndex it always drops.
                    if (indexAll)
                        if (dropIndex)
                            BXSearchContentManager.DeleteAll(null);
                    command.Parameters.Add("recoveryState", recoveryState);
                    command.CallbackFunction = delegate(object[] ps)
                    {
                        lock (stateSync)
                            state[(string)ps[0]] = new BXPair<string, bool>((string)ps[1], (bool)ps[2]);
                        return null;
                    };
                    command.Send();
                    lock (stateSync)
                    {
                        bool clear = false;
                        foreach (var s in state)
                            if (!s.Value.B)
                            {
                                clear = true;
                                break;
                            }
                        // If any entry is unfinished, state is kept so the finally block saves it
                        // for a later Start(false).
                        if (!clear)
                            state.Clear();
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception exc)
                {
                    BXLogService.LogAll(exc, 0, BXLogMessageType.Error, "BXSearchContentIndexer.Process");
                }
                finally
                {
                    // Runs after success, failure or the abort from Stop, so progress is saved
                    // however the run ends.
                    stemCacheDic.Clear();
                    stemCacheDic = null;
                    SaveState(preparams.A);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exc)
            {
                BXLogService.LogAll(new BXLogMessage(exc, 0, BXLogMessageType.Critical, "BXSearchContentIndexer.Process"));
            }
        }

        static void SaveState(string path)
        {
            lock (stateSync)
            {
                if (state.Count == 0)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                else
                {
                    var dic = new Dictionary<string, object[]>();
                    foreach (var s in state)
                        dic.Add(s.Key, new object[] { s.Value.A, s.Value.B });
                    File.WriteAllText(path, BXSerializer.Serialize(dic), Encoding.UTF8);
                }
            }
        }

        static void RecoverState(string path, Dictionary<string, BXPair<string, bool>> state)
        {
            if (File.Exists(path))
            {
                string s = File.ReadAllText(path, Encoding.UTF8);
                IDictionary dic = BXSerializer.Deserialize(s) as IDictionary;
                if (dic != null)
                    foreach (DictionaryEntry d in dic)
                    {
                        try
                        {
                            // Each value must be an object array holding a string and a bool. An
                            // entry of another shape is skipped, and the rest still load.
                            state[d.Key.ToString()] = new BXPair<string, bool>((string)((object[])d.Value)[0], (bool)((object[])d.Value)[1]);
                        }
                        catch
                        {
                        }
                    }
            }
        }

        public static void Start(bool fromStart)
        {
            Start(fromStart, true);
        }

        public static void Start(bool fromStart, bool dropIndex)
        {
            lock (threadSync)
            {
                // A finished or aborted thread cannot be restarted, so a new one is created. A
                // live one is kept; its Start below throws ThreadStateException, which is
                // swallowed, and state is left untouched.
                if (worker == null || (worker.ThreadState & (ThreadState.Stopped | ThreadState.Aborted)) != 0)
                {
                    worker = new Thread(Process);
                    worker.Name = "BXSearchContentIndexer";
                    worker.IsBackground = true;
                    worker.Priority = ThreadPriority.Lowest;
                }
                try
                {
                    var path = BXPath.MapPath("~/nordenex/modules/search/state.temp");
                    lock (stateSync)
                    {
                        worker.Start(new BXPair<string, BXPair<bool, bool>>(path, new BXPair<bool, bool>(fromStart, dropIndex)));
                        state.Clear();
                        if (!fromStart)
                            RecoverState(path, state);
                    }
                }
                catch (ThreadStateException)
                {
                }
            }
        }

        public static void Stop()
        {
            lock (threadSync)
            {
                if (worker == null)
                    return;
                try
                {
                    // The abort surfaces inside Process as ThreadAbortException, which is caught
                    // there after the finally block saves state.
                    worker.Abort();
                }
                catch (ThreadStateException)
                {
                }
            }
        }

        internal static Dictionary<string, BXParamsBag<string>> TryGetStemCache()
        {
            if (worker != null && Thread.CurrentThread == worker)
                return stemCacheDic;
            return null;
        }

        public static bool ReadState(Dictionary<string, BXPair<string, bool>> indexerState)
        {
            indexerState.Clear();
            bool running = false;
            lock (threadSync)
                running = worker != null && (worker.ThreadState == ThreadState.Background || worker.ThreadState == ThreadState.Running
                    || (worker.ThreadState & ThreadState.WaitSleepJoin) > 0);
            lock (stateSync)
            {
                if (!running)
                    RecoverState(BXPath.MapPath("~/nordenex/modules/search/state.temp"), indexerState);
                else
                    foreach (var s in state)
                        indexerState.Add(s.Key, new BXPair<string, bool>(s.Value));
                return running;
            }
        }
    }
}
