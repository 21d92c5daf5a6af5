/*
 * Tracks remote Red servers that announce themselves, qualifies each new name through a handshake,
 * picks the strongest recently refreshed one for work, and pushes availability changes to
 * registered clients. An announcement runs on a background worker: an unknown or stale name goes
 * into CandidatesList and gets a handshake, and NotifyCompatibility later moves a pending name
 * into RedList as an entry that later announcements refresh. GetWorkerRed reads RedList, and a
 * background thread started by Init polls every two seconds to recount fresh servers and call back
 * clients whose state differs. RedList and CandidatesList share one ReaderWriterLock, while
 * Clients is guarded by locking the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteviaEE;
using System.Threading;
using System.ComponentModel;

namespace RedDir
{
    /// <summary>
    /// One RedList row; LastRefresh is in UTC for the 20 second freshness checks, and Version -1
    /// marks an entry created by NotifyCompatibility that no announcement has refreshed yet.
    /// </summary>
    public class RedListEntry
    {
        public int Power {get; set;}
        public DateTime LastRefresh { get; set; }
        public bool CanBeUsed { get; set; }
        public eEvaluationState EvalState { get; set; }
        public int Version { get; set; }
    }

    public class RedRegistry : IRegistry
    {
        /// <summary>
        /// Guards RedList and CandidatesList; a timed-out acquire throws, and each caller's catch
        /// block swallows it.
        /// </summary>
        private readonly ReaderWriterLock _lockThis = new ReaderWriterLock();
        private readonly Thread _chngNotifThread;
        /// <summary>
        /// Counts from the last UpdateFarRedsNum pass, compared with the next pass to detect
        /// change.
        /// </summary>
        private int _numFarReds;
        private int _numUsableReds;
        /// <summary>
        /// Client count at the last notification pass; a different Clients.Count forces a pass even
        /// when the server counts are unchanged.
        /// </summary>
        private int _numClients;

        /// <summary>
        /// Names with a handshake in flight or awaiting NotifyCompatibility; only key presence is
        /// checked, never the value.
        /// </summary>
        public Dictionary<string, bool> CandidatesList { get; set; }        
        public Dictionary<string, RedListEntry> RedList { get; set; }
        public string CallBackEndPoint { get; set; }
        public ILogger Logger { get; set; }
        /// <summary>
        /// Its keys are passed as the endpoint to LormefenBackClient, and the dictionary is locked
        /// as a whole during each notification pass.
        /// </summary>
        public Dictionary<string, SelteviaEE.ClientRecord> Clients { private get; set; }
        private bool StopThread{get;set;}
        
        public RedRegistry()
        {
            _numFarReds = 0;
            _numUsableReds = 0;
            _numClients = 0;
            StopThread = false;
            // A background thread does not keep the process alive; it runs only after Init starts
            // it.
            _chngNotifThread = new Thread(ChangeNotifThreadFunc) { IsBackground = true };
        }        
    
        public void Init()
        {
            // Calling Init a second time throws, since a Thread can be started only once.
            _chngNotifThread.Start();
        }

        /// <summary>
        /// Returns at once and does the work on a BackgroundWorker; announcements are dropped
        /// entirely when no callback endpoint is set, since the handshake sends it.
        /// </summary>
        public void NotifyWorkerRed(RedRecord iRed, int iUpdateCounter)
        {
            if (string.IsNullOrEmpty(CallBackEndPoint))
                return;
            var aWorker = new BackgroundWorker();
            aWorker.DoWork += wrk_NotifyWorkerRed;
            aWorker.RunWorkerAsync(new NotifyWorkerRedArgs{Red=iRed,UpdateCounter=iUpdateCounter});
        }

        /// <summary>
        /// Decides under the writer lock whether to refresh the entry or treat the name as new,
        /// then runs any handshake outside the lock so a slow remote call does not block other
        /// readers and writers. Any failure, including a lock timeout, is swallowed.
        /// </summary>
        void wrk_NotifyWorkerRed(object sender, DoWorkEventArgs e)
        {
            try
            {

                string redName;
                bool startHandShake = false;
                var aArgs = e.Argument as NotifyWorkerRedArgs;
                _lockThis.AcquireWriterLock(5000);
                try
                {
                    // Uppercasing makes every key lookup case-insensitive in effect.
                    redName = aArgs.Red.Name.ToUpper();
                    RedListEntry aEntry;
                    bool aReset = false;
                    var aEntryFound = RedList.TryGetValue(redName, out aEntry);
                    if (aEntryFound)
                    {
                        // A -1 entry has just been admitted and takes its first counter without a
                        // reset. Otherwise a changed counter or a gap over 20 seconds drops the
                        // entry: stored version 7 with announced 8 resets, as does version 7 last
                        // refreshed 25 seconds ago.
                        if (aEntry.Version == -1)
                            aReset = false;
                        else
                            aReset = (aArgs.UpdateCounter != aEntry.Version) ||
                                TimeSpan.Compare(DateTime.UtcNow - aEntry.LastRefresh, TimeSpan.FromSeconds(20)) == 1;

                        if (aReset)
                        {
                            RedList.Remove(redName);
                        }
                        else
                        {
                            aEntry.Power = aArgs.Red.Power;
                            aEntry.LastRefresh = DateTime.UtcNow;
                            aEntry.Version = aArgs.UpdateCounter;
                        }
                    }

                    // A name already pending is skipped, so repeated announcements during one
                    // handshake start only one.
                    if (!aEntryFound || aReset)
                    {
                        if (!CandidatesList.ContainsKey(redName))
                        {
                            CandidatesList[redName] = startHandShake = true;
                        }
                    }
                }
                finally
                {
                    _lockThis.ReleaseWriterLock();
                }

                if (startHandShake)
                {
                    var aEndPoint = "http://" + redName + Helper.Address +"/RedService";
                    try
                    {
                        var aLocalEndPoint = Helper.FixUpAddressByServerIp(CallBackEndPoint, redName);
                        using (var aRedService = new ServerFrontClient("ServerFront", aEndPoint))
                        {
                            aRedService.HandShake(new SelteviaEE.CallerID(),                            
                                    Environment.MachineName, aLocalEndPoint, Versions.MyStringPass.Replace(',', '.'), Versions.AllowedVerMin);
                        }
                    }
                    catch (Exception exp2)
                    {
                        // A failed handshake frees the name, so the next announcement tries again.
                        _lockThis.AcquireWriterLock(5000);
                        try
                        {
                            CandidatesList.Remove(redName);
                        }
                        finally
                        {
                            _lockThis.ReleaseWriterLock();
                        }
                        Logger.LogException(DateTime.Now, LogMsgSource.Server, exp2);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the usable entry refreshed under 20 seconds ago with the highest Power above 50,
        /// skipping names in VisitedReds; on a tie the one met first stays. With none, or on a lock
        /// timeout, Name stays null and Power 0. For A=80, B=60, C=40 it returns A and logs "S: A =
        /// 80; S: B = 60; " in enumeration order.
        /// </summary>
        public RedRecord GetWorkerRed(List<string> VisitedReds)
        {
            var oRed = new RedRecord();
            string candidates = "";
            try
            {
                _lockThis.AcquireReaderLock(5000);
                try
                {
                    var aNow = DateTime.UtcNow;
                    oRed.Power = 0; 
                    foreach (var aPair in RedList)
                    {
                        if (!aPair.Value.CanBeUsed)
                            continue;
                        if (TimeSpan.Compare(aNow - aPair.Value.LastRefresh, TimeSpan.FromSeconds(20)) == -1)
                        {
                            if (aPair.Value.Power > 50)
                            {
                                // Matching is exact and case-sensitive against the uppercased
                                // keys.
                                if (VisitedReds != null && VisitedReds.Exists(Val => Val == aPair.Key))
                                    continue;

                                if (aPair.Value.Power > oRed.Power)
                                {
                                    oRed.Power = aPair.Value.Power;
                                    oRed.Name = aPair.Key;
                                }
                                candidates = candidates + string.Format("S: {0} = {1}; ", aPair.Key, aPair.Value.Power);
                            }
                        }
                    }
                }
                finally
                {
                    _lockThis.ReleaseReaderLock();
                }
            }
            catch (Exception)
            {
            }

            if (!string.IsNullOrEmpty(oRed.Name))
                Logger.LogMessage(DateTime.Now, LogMsgSource.Server, LogMsgType.Normal, candidates);
            
            return oRed;
        }

        /// <summary>
        /// Admits a pending name into RedList with Power 0, so GetWorkerRed cannot pick it until an
        /// announcement sets real power; names not pending are ignored. An incompatible server
        /// still gets an entry, counted as far but never usable.
        /// </summary>
        public void NotifyCompatibility(string iServer, bool iCompatible, eEvaluationState Eval)
        {
            iServer = iServer.ToUpper();
            try
            {
                _lockThis.AcquireWriterLock(5000);
                try
                {
                    if (CandidatesList.ContainsKey(iServer))
                    {
                        RedList[iServer] = new RedListEntry
                        {
                            Power = 0,
                            LastRefresh = DateTime.UtcNow,
                            CanBeUsed = iCompatible,                                                                                
                            EvalState = Eval,
                            Version = -1
                        };
                        CandidatesList.Remove(iServer);
                    }
                }
                finally
                {
                    _lockThis.ReleaseWriterLock();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes by the name as given, without uppercasing, which matches when passed a record
        /// from GetWorkerRed; a later announcement can bring the server back as a new candidate.
        /// </summary>
        public void RemoveNoneAnsweringRed(RedRecord iRed)
        {
            try
            {
                _lockThis.AcquireWriterLock(15000);
                try
                {
                    RedList.Remove(iRed.Name);
                }
                finally
                {
                    _lockThis.ReleaseWriterLock();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Polls every two seconds while StopThread stays false.
        /// </summary>
        private void ChangeNotifThreadFunc()
        {
            while (!StopThread)
            {
                CheckAndNotifyChanges();                
                Thread.Sleep(2000);
            }
        }
        
        /// <summary>
        /// Notifies only when server counts or the client count changed, and then only clients
        /// whose recorded state differs. State is recorded before the call, and a client whose call
        /// throws is removed after the loop. Those removals change the count, so the next pass
        /// rechecks but normally finds no client left to notify.
        /// </summary>
        private void CheckAndNotifyChanges()
        {
            try
            {
                bool aEvalRed;
                var hasChange = UpdateFarRedsNum(out aEvalRed);
                if (Clients == null)
                    return;
                lock (Clients)
                {
                    if (_numClients != Clients.Count)
                        hasChange = true;
                    if (!hasChange)
                        return;
                    _numClients = Clients.Count;
                    eMessageIds aState;
                    var aClientsToChange = GetClientsToChange(out aState);
                    var aRemoveList = new List<string>();
                    foreach (var aClient in aClientsToChange)
                    {
                        Clients[aClient].State = aState;
                        try
                        {
                            using (var aCallBack = new LormefenBackClient("LormefenBack", aClient))
                            {
                                // With exactly one usable server in evaluation, EvalRedInformation
                                // replaces the state message.
                                aCallBack.NotifyMessage(new SelteviaEE.CallerID(), aEvalRed ? (int)eMessageIds.EvalRedInformation : (int)aState, "FAR RED Availability");
                            }
                        }
                        catch (Exception)
                        {
                            aRemoveList.Add(aClient);
                        }
                    }
                    foreach (var aClient in aRemoveList)
                    {
                        Clients.Remove(aClient);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Chooses the state by priority: any usable fresh server gives FarRedServicesUp, else any
        /// fresh server gives HasFarRedServices, else NoOnlineRedServices. The result is
        /// materialized, so the caller can change client states while looping over it; callers hold
        /// the lock on Clients.
        /// </summary>
        private IEnumerable<String> GetClientsToChange(out eMessageIds oCurrentState)
        {
            eMessageIds aState;            
            if (_numUsableReds > 0)            
                aState = eMessageIds.FarRedServicesUp;
            else if (_numFarReds > 0)            
                aState = eMessageIds.HasFarRedServices;
            else
                aState = eMessageIds.NoOnlineRedServices;
            
            var oListOfClients = Clients
                .Where(aClient => aClient.Value.State != aState)
                .Select(aClient => aClient.Key)
                .ToList();
            oCurrentState = aState;
            return oListOfClients;
        }

        /// <summary>
        /// Counts entries refreshed under 20 seconds ago and the usable ones among them, returning
        /// true and storing the new counts when either differs from the stored ones.
        /// </summary>
        private bool UpdateFarRedsNum(out bool EvalRed)
        {
            int aNumFarReds = 0, aNumUsableReds = 0;
            EvalRed = false;
            var aNow = DateTime.UtcNow;
            try
            {
                _lockThis.AcquireReaderLock(5000);
                try
                {
                    if (RedList != null)
                    {
                        foreach (var aServer in RedList)
                        {
                            if (TimeSpan.Compare(aNow - aServer.Value.LastRefresh, TimeSpan.FromSeconds(20)) == -1)
                            {
                                aNumFarReds++;
                                if (aServer.Value.CanBeUsed)
                                {
                                    aNumUsableReds++;
                                    // EvalRed ends true only with exactly one usable server in
                                    // Eval state: the first usable one sets it, and any later one
                                    // resets it to false.
                                    EvalRed = aNumUsableReds == 1 ? (aServer.Value.EvalState == eEvaluationState.Eval) : false;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    _lockThis.ReleaseReaderLock();
                }
            }
            catch
            {
                // On a lock timeout the stored counts are reused, so the pass reports no change.
                aNumFarReds = _numFarReds;
                aNumUsableReds = _numUsableReds;
            }
            if (aNumFarReds == _numFarReds && aNumUsableReds == _numUsableReds)
            {
                return false;
            }
            _numFarReds = aNumFarReds;
            _numUsableReds = aNumUsableReds;                        
            return true;
        }

        /// <summary>
        /// Carries both values through the single argument of RunWorkerAsync.
        /// </summary>
        private class NotifyWorkerRedArgs
        {
            public RedRecord Red { get; set; }
            public int UpdateCounter { get; set; }
        }
    }

    /// <summary>
    /// Name is null when GetWorkerRed finds no server.
    /// </summary>
    public class RedRecord
    {
        public string Name { get; set; }
        public int Power { get; set; }
    }
    
    public interface IRegistry
    {
        string CallBackEndPoint { get; set; }
        #region Api
        void Init();

        void NotifyWorkerRed(RedRecord Red, int UpdateCounter);

        RedRecord GetWorkerRed(List<string> VisitedReds);

        void NotifyCompatibility(string Server, bool Compatible, eEvaluationState Eval);

        void RemoveNoneAnsweringRed(RedRecord Red);
        #endregion
    }
}
