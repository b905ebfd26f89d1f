/*
 * Reads the runner's JSON state file into a flat object that the tray builds its menu from. Read
 * opens the file with read, write and delete sharing, so the runner may keep it open or replace it
 * meanwhile. It returns null on an I/O or access error or when parsing gives no object; otherwise
 * it copies each known key into its field. Missing or wrongly typed keys never fail the read:
 * flags fall back to false, the pid to 0, and the nullable fields to null. Running and Busy group
 * the state names that TrayItems keys its choices on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ORBTrader.Launcher
{
    // What the runner last wrote to its state file (<data>\runtime\product-state.json).
    internal sealed class ProductState
    {
        /// <summary>
        /// 0 unless the value comes back boxed as an int.
        /// </summary>
        public int Pid;
        public DateTime? At;            // the runner's heartbeat
        public string State;            // setup, stopped, starting, running, stopping, restarting
        public string Reason;
        public bool NeedsLogin;
        public bool LoginUnproven;
        public string Account;
        public bool LiveAllowed;
        public string LastOp;
        public string LastStatus;
        public string LastReason;
        public string LastExplain;
        public string OpEvents;         // the events file of an op the runner began by itself
        public string CockpitUrl;
        public string SettingsUrl;
        public string AlertAt;
        public string AlertTitle;
        public string AlertText;
        public bool BootPinned;         // runs the installed version because it was chosen
        public bool BootFallback;       // runs the installed version because the update failed
        public bool RunningUpdate;      // runs an update it downloaded
        public bool SetupNeeded;        // an update needs the new Setup
        public string PreviewId;
        /// <summary>
        /// Kept nullable, so a missing key stays distinct from false or 0.
        /// </summary>
        public bool? PreviewPosition;
        public int? PreviewWorking;

        /// <summary>
        /// An exact, case-sensitive match; a null State is neither Running nor Busy.
        /// </summary>
        public bool Running { get { return State == "running"; } }
        public bool Busy { get { return State == "starting" || State == "stopping" || State == "restarting"; } }

        // Null while the file is missing or cannot be read whole: the runner may be mid-write.
        public static ProductState Read(string file)
        {
            Dictionary<string, object> data;
            try
            {
                // This sharing lets the open succeed while the runner still holds the file for
                // writing or is deleting or replacing it.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    data = Json.Object(reader.ReadToEnd());
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            // A null parse result is treated just like a missing file.
            if (data == null) return null;

            ProductState state = new ProductState();
            state.Pid = Json.Value(data, "pid") as int? ?? 0;
            DateTime at;
            // AssumeUniversal reads a time with no offset as UTC, and AdjustToUniversal converts
            // one that carries an offset, so At is always UTC; a time stamped +02:00 comes out two
            // hours earlier. Text that is missing or cannot be parsed leaves At null.
            if (DateTime.TryParse(Json.Text(data, "at"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at)) state.At = at;
            state.State = Json.Text(data, "state");
            state.Reason = Json.Text(data, "reason");
            state.NeedsLogin = Flag(data, "needsLogin");
            state.LoginUnproven = Flag(data, "loginUnproven");
            state.Account = Json.Text(data, "account");
            state.LiveAllowed = Flag(data, "liveAllowed");
            state.LastOp = Json.Text(data, "lastOp");
            state.LastStatus = Json.Text(data, "lastStatus");
            state.LastReason = Json.Text(data, "lastReason");
            state.LastExplain = Json.Text(data, "lastExplain");
            state.OpEvents = Json.Text(data, "opEvents");
            state.CockpitUrl = Json.Text(data, "cockpitUrl");
            state.SettingsUrl = Json.Text(data, "settingsUrl");
            state.AlertAt = Json.Text(data, "alertAt");
            state.AlertTitle = Json.Text(data, "alertTitle");
            state.AlertText = Json.Text(data, "alertText");
            state.BootPinned = Flag(data, "bootPinned");
            state.BootFallback = Flag(data, "bootFallback");
            state.RunningUpdate = Flag(data, "runningUpdate");
            state.SetupNeeded = Flag(data, "setupNeeded");
            state.PreviewId = Json.Text(data, "previewId");
            // Plain as casts keep these nullable: a missing or mistyped key gives null rather than
            // false or 0.
            state.PreviewPosition = Json.Value(data, "previewPosition") as bool?;
            state.PreviewWorking = Json.Value(data, "previewWorking") as int?;
            return state;
        }

        static bool Flag(Dictionary<string, object> data, string key)
        {
            // Only a boxed bool gives its own value; a string such as "true", or a number, gives
            // false.
            return Json.Value(data, key) as bool? ?? false;
        }
    }
}
