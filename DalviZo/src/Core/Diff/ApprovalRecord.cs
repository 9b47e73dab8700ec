/*
 * Keeps an append-only JSON audit log beside a project file. At commit time the checked changes
 * become an ApprovalSession, and AppendSession loads the existing sidecar, adds that session and
 * writes the whole file back. Load and Save catch their own I/O and JSON errors. A sidecar that
 * exists but cannot be read is flagged so that its history is not overwritten with an empty
 * record. Change values are stored as strings so that any value type can be logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DalviZo.Core.Diff
{
    /// <summary>
    /// Sidecar JSON audit log for MBP arbitration actions.
    /// Format: &lt;MBP-path&gt;.approved.json next to the .mbp file.
    /// </summary>
    public class ApprovalRecord
    {
        public string SchemaVersion { get; set; } = "1.0";
        public List<ApprovalSession> Sessions { get; set; } = new List<ApprovalSession>();
        /// <summary>
        /// Json.NET skips private fields by default, so this flag exists only on the in-memory
        /// object returned by a failed Load and never reaches the file.
        /// </summary>
        private bool _loadFailed;

        public static string GetApprovalPath(string mbpPath)
        {
            if (string.IsNullOrEmpty(mbpPath)) return null;
            var dir = Path.GetDirectoryName(mbpPath) ?? "";
            var name = Path.GetFileNameWithoutExtension(mbpPath);
            // The full file name, extension included, is kept: "model.mbp" gives
            // "model.mbp.approved.json", and "data.json" gives "data.json.approved.json". A path
            // with no directory part gives a relative result.
            var ext = Path.GetExtension(mbpPath);
            // Approval sidecar follows MBPro_Update_IO.mbp.approved.json convention
            // (even when the input file has a .json extension itself).
            return Path.Combine(dir, name + ext + ".approved.json");
        }

        public static ApprovalRecord Load(string approvalPath)
        {
            // A missing, unreadable or corrupt sidecar gives an empty record. One that could not be
            // read is marked, so AppendSession leaves the old file and its sessions in place.
            if (string.IsNullOrEmpty(approvalPath) || !File.Exists(approvalPath))
            {
                return new ApprovalRecord();
            }
            try
            {
                var json = File.ReadAllText(approvalPath);
                // A file holding only JSON null deserializes to null, which is replaced by an
                // empty record.
                return JsonConvert.DeserializeObject<ApprovalRecord>(json) ?? new ApprovalRecord();
            }
            catch (Exception)
            {
                return new ApprovalRecord { _loadFailed = true };
            }
        }

        /// <summary>
        /// The file is replaced in full, and a missing folder is created first. A failure gives the
        /// caller no sign.
        /// </summary>
        public void Save(string approvalPath)
        {
            if (string.IsNullOrEmpty(approvalPath)) return;
            try
            {
                var dir = Path.GetDirectoryName(approvalPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Only the public properties are written, including the computed RejectedCount of
                // each session.
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(approvalPath, json);
            }
            catch (Exception)
            {
                // Audit log write failure should not block the main flow.
            }
        }

        /// <summary>
        /// Every call rereads the file, so sessions from earlier calls are kept. A null path or
        /// null session does nothing.
        /// </summary>
        public static void AppendSession(string approvalPath, ApprovalSession session)
        {
            if (string.IsNullOrEmpty(approvalPath) || session == null) return;
            var record = Load(approvalPath);
            if (record._loadFailed) return;
            record.Sessions.Add(session);
            record.Save(approvalPath);
        }
    }

    public class ApprovalSession
    {
        /// <summary>
        /// The defaults are set when the object is built, so Timestamp is the creation time in UTC
        /// in the round-trip "o" format.
        /// </summary>
        public string Timestamp { get; set; } = DateTime.UtcNow.ToString("o");
        public string User { get; set; } = Environment.UserName ?? "(unknown)";
        public string MbpVersion { get; set; } = "5.12.0";
        public string Status { get; set; } = "applied";
        public int TotalChanges { get; set; }
        public int ApprovedCount { get; set; }
        /// <summary>
        /// RejectedCount has no setter, so it is written to the log but recomputed from the other
        /// two counts rather than read back.
        /// </summary>
        public int RejectedCount => TotalChanges - ApprovedCount;
        public List<ApprovedChangeRecord> ApprovedChanges { get; set; } = new List<ApprovedChangeRecord>();

        /// <summary>Build a session record from the changes that were checked at commit time.</summary>
        public static ApprovalSession FromChanges(IList<Change> changes, string status)
        {
            // Five changes with two approved give TotalChanges 5, ApprovedCount 2 and
            // RejectedCount 3. A null list gives zeros. The status passed in replaces the default,
            // even when it is null.
            var session = new ApprovalSession
            {
                Status = status,
                TotalChanges = changes?.Count ?? 0,
                ApprovedCount = changes?.Count(c => c.Approved) ?? 0
            };
            if (changes != null)
            {
                foreach (var ch in changes.Where(c => c.Approved))
                {
                    // Only approved changes get a record; rejected ones appear only in the counts.
                    // DisplayKey falls back to InstanceKey when it is empty.
                    session.ApprovedChanges.Add(new ApprovedChangeRecord
                    {
                        ChangeId = ch.ChangeId,
                        Kind = ch.Kind.ToString(),
                        Category = ch.Category,
                        InstanceKey = ch.InstanceKey,
                        DisplayKey = string.IsNullOrEmpty(ch.DisplayKey) ? ch.InstanceKey : ch.DisplayKey,
                        FieldPath = ch.FieldPath,
                        BeforeValue = SerializeForAudit(ch.BeforeValue),
                        AfterValue = SerializeForAudit(ch.AfterValue)
                    });
                }
            }
            return session;
        }

        /// <summary>
        /// Strings are kept as they are. Primitives and decimal use ToString in the current
        /// culture, so 1.5 may appear as "1,5". Other objects become compact JSON with nulls left
        /// out and reference loops cut. If serialization throws, ToString is used instead.
        /// </summary>
        private static string SerializeForAudit(object v)
        {
            if (v == null) return null;
            if (v is string s) return s;
            var t = v.GetType();
            if (t.IsPrimitive || v is decimal) return v.ToString();
            try
            {
                return JsonConvert.SerializeObject(v, new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
            catch
            {
                return v.ToString();
            }
        }
    }

    /// <summary>
    /// Every field is a string, so the log's shape does not depend on the types of the change
    /// values.
    /// </summary>
    public class ApprovedChangeRecord
    {
        public string ChangeId { get; set; }
        public string Kind { get; set; }
        public string Category { get; set; }
        public string InstanceKey { get; set; }
        public string DisplayKey { get; set; }
        public string FieldPath { get; set; }
        public string BeforeValue { get; set; }
        public string AfterValue { get; set; }
    }
}
