/*
 * Converts saved BACnet site configurations to and from a versioned JSON backup, reads and writes
 * it as a file, and imports it in two steps. Encode validates each site, copies it into a Profile
 * record and caps the profile count and byte size, and Decode reverses that while rejecting
 * unknown formats and duplicate identities. Plan round-trips incoming sites through Encode and
 * Decode, sorts them against existing sites into added, updated and unchanged, and snapshots the
 * originals. Apply checks the store still matches that snapshot, then ApplyCore saves each change
 * and restores earlier saves in reverse if one fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using ElneNia.Bacnet;

namespace MeshCentralRouter
{
    /// <summary>Secret-free, atomically written BACnet profile backup.</summary>
    public static class BacnetProfileArchive
    {
        /// <summary>
        /// Bounds the serializer's JSON length, the UTF-8 byte count in Encode and Decode, and the
        /// file length in Read.
        /// </summary>
        public const int MaxBytes = 1048576;
        public const int MaxProfiles = 512;

        public sealed class Document
        {
            public string Format { get; set; }
            public int Version { get; set; }
            public List<Profile> Profiles { get; set; }
        }

        public sealed class Profile
        {
            public string Server { get; set; }
            public string ProfileId { get; set; }
            public string Name { get; set; }
            public string GroupId { get; set; }
            public string AgentId { get; set; }
            public bool Enabled { get; set; }
            public string BbmdIp { get; set; }
            public int BbmdPort { get; set; }
            public string ConnectionMode { get; set; }
            public int SubnetPrefixLength { get; set; }
            public int SiteNetworkNumber { get; set; }
        }

        public sealed class ImportPlan
        {
            public string Server { get; internal set; }
            public IList<SiteConfiguration> Changes { get; internal set; }
            public int Added { get; internal set; }
            public int Updated { get; internal set; }
            public int Unchanged { get; internal set; }
            /// <summary>
            /// Snapshot of the existing sites keyed by Identity at Plan time. Apply compares the
            /// live store against it, and ApplyCore's rollback restores from it, deleting any
            /// change whose identity is absent here.
            /// </summary>
            internal Dictionary<string, SiteConfiguration> Originals;
        }

        static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 12 };
        }

        /// <summary>
        /// Validates the site and copies only these fields, renaming BuildingId to GroupId and
        /// MeshNodeId to AgentId. Other callers discard the result and use it purely as a check.
        /// </summary>
        static Profile Record(SiteConfiguration site)
        {
            site.Validate();
            if (site.ProfileId == null)
                throw new InvalidDataException("Saved profile identity is missing.");
            return new Profile
            {
                Server = site.Server, ProfileId = site.ProfileId, Name = site.Name,
                GroupId = site.BuildingId, AgentId = site.MeshNodeId,
                Enabled = site.Enabled, BbmdIp = site.BbmdIp, BbmdPort = site.BbmdPort,
                ConnectionMode = site.ConnectionMode, SubnetPrefixLength = site.SubnetPrefixLength,
                SiteNetworkNumber = site.SiteNetworkNumber
            };
        }

        static SiteConfiguration Configuration(Profile profile)
        {
            if (profile == null) throw new InvalidDataException("Empty profile in backup.");
            var site = new SiteConfiguration
            {
                Server = profile.Server, ProfileId = profile.ProfileId, Name = profile.Name,
                BuildingId = profile.GroupId, MeshNodeId = profile.AgentId,
                Enabled = profile.Enabled, BbmdIp = profile.BbmdIp, BbmdPort = profile.BbmdPort,
                ConnectionMode = profile.ConnectionMode, SubnetPrefixLength = profile.SubnetPrefixLength,
                SiteNetworkNumber = profile.SiteNetworkNumber
            };
            // Called for its checks only, so decoded profiles pass the same validation and
            // non-null ProfileId rule as encoded ones.
            Record(site);
            return site;
        }

        static string Identity(SiteConfiguration site) { return BacnetSiteStore.Key(site.Server, site.ProfileId); }

        static bool SameServer(string left, string right)
        {
            // Both servers get the same fixed profile part, so they match exactly when the keys
            // built by BacnetSiteStore.Key match, not by raw string equality.
            return BacnetSiteStore.Key(left, "archive") == BacnetSiteStore.Key(right, "archive");
        }

        static bool Equal(SiteConfiguration left, SiteConfiguration right)
        {
            // ProfileId must match exactly; SameSettings treats a null ConnectionMode as "bbmd".
            return SameServer(left.Server, right.Server) && left.ProfileId == right.ProfileId &&
                   BacnetSharedProfiles.SameSettings(left, right);
        }

        public static string Encode(IEnumerable<SiteConfiguration> profiles)
        {
            // Taking one item past the limit detects an oversized sequence without enumerating the
            // rest. For example, 600 inputs yield 513 records and the count check throws. Each
            // taken item is validated by Record before that check.
            var records = profiles.Take(MaxProfiles + 1).Select(Record).ToList();
            if (records.Count > MaxProfiles)
                throw new InvalidDataException("A backup can contain at most " + MaxProfiles + " profiles.");
            string json = Serializer().Serialize(new Document
            {
                Format = "elneNia.BACnetProfiles",
                Version = records.Any(p => p.ConnectionMode == "direct") ? 2 : 1,
                Profiles = records
            });
            // The same byte limit Decode enforces, so any returned text passes Decode's size
            // check.
            if (Encoding.UTF8.GetByteCount(json) > MaxBytes)
                throw new InvalidDataException("BACnet backup exceeds the size limit.");
            return json;
        }

        public static IList<SiteConfiguration> Decode(string text)
        {
            // A string longer than MaxBytes characters has at least that many UTF-8 bytes, so the
            // character check rejects it before the byte count is computed.
            if (text == null || text.Length > MaxBytes || Encoding.UTF8.GetByteCount(text) > MaxBytes)
                throw new InvalidDataException("BACnet backup exceeds the size limit.");
            Document document;
            // Leading byte order mark characters are stripped before parsing. Only these two
            // exception types are rewrapped; any others propagate unchanged.
            try { document = Serializer().Deserialize<Document>(text.TrimStart('\uFEFF')); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            { throw new InvalidDataException("This is not a valid BACnet profile backup.", ex); }
            if (document == null || document.Format != "elneNia.BACnetProfiles" ||
                (document.Version != 1 && document.Version != 2))
                throw new InvalidDataException("Unsupported BACnet profile backup format/version.");
            // An empty list is accepted; a missing one is not.
            if (document.Profiles == null || document.Profiles.Count > MaxProfiles)
                throw new InvalidDataException("Invalid profile count in BACnet backup.");
            var profiles = document.Profiles.Select(Configuration).ToList();
            // Every profile is converted and validated first, so a validation error is reported
            // before a duplicate error.
            if (profiles.Select(Identity).Distinct().Count() != profiles.Count)
                throw new InvalidDataException("The backup contains duplicate profile identities.");
            return profiles;
        }

        public static IList<SiteConfiguration> Read(string path)
        {
            // Other readers may open the file meanwhile, but no writers.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (file.Length > MaxBytes)
                    throw new InvalidDataException("BACnet backup exceeds the size limit.");
                // throwOnInvalidBytes makes malformed UTF-8 throw instead of being replaced. A
                // byte order mark, if present, selects the decoding.
                using (var reader = new StreamReader(file, new UTF8Encoding(false, true), true))
                    return Decode(reader.ReadToEnd());
            }
        }

        public static void Write(string path, IEnumerable<SiteConfiguration> profiles)
        {
            string json = Encode(profiles);
            // The temporary file sits beside the target, with a random suffix so concurrent writes
            // do not collide.
            string full = Path.GetFullPath(path), temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, json, new UTF8Encoding(false));
                // Replace overwrites an existing target without a backup copy; Move is used when
                // there is none. After success the temp file is gone, so the finally block deletes
                // only leftovers from a failure.
                if (File.Exists(full)) File.Replace(temp, full, null);
                else File.Move(temp, full);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>Preview an import without changing local settings. Apply uses the returned object.</summary>
        public static ImportPlan Plan(string server, IEnumerable<SiteConfiguration> incoming, IEnumerable<SiteConfiguration> existing)
        {
            if (string.IsNullOrWhiteSpace(server))
                throw new InvalidOperationException("Sign in before importing profiles.");
            // The round trip applies every Encode and Decode rule to the incoming sites and
            // returns new objects carrying only the fields a Profile holds.
            IList<SiteConfiguration> imported = Decode(Encode(incoming));
            if (imported.Any(site => !SameServer(server, site.Server)))
                throw new InvalidDataException("These profiles belong to a different server. Sign in to that server to import them.");
            // Existing sites are normalized the same way so Equal compares like with like;
            // ToDictionary throws if two share an identity.
            var current = existing.Select(site => Configuration(Record(site))).ToDictionary(Identity);
            var changes = new List<SiteConfiguration>();
            var plan = new ImportPlan { Server = server, Originals = current };
            // For example, incoming A (unknown), B (identical) and C (renamed) give Added 1,
            // Unchanged 1, Updated 1 and Changes [A, C].
            foreach (SiteConfiguration candidate in imported)
            {
                SiteConfiguration existingSite;
                if (!current.TryGetValue(Identity(candidate), out existingSite))
                {
                    ++plan.Added;
                    changes.Add(candidate);
                }
                else if (Equal(candidate, existingSite)) ++plan.Unchanged;
                else
                {
                    ++plan.Updated;
                    changes.Add(candidate);
                }
            }
            plan.Changes = changes.AsReadOnly();
            return plan;
        }

        public static void Apply(ImportPlan plan)
        {
            var current = BacnetSiteStore.List(plan.Server).ToDictionary(Identity);
            foreach (SiteConfiguration change in plan.Changes)
            {
                SiteConfiguration original, now;
                bool hadOriginal = plan.Originals.TryGetValue(Identity(change), out original);
                bool exists = current.TryGetValue(Identity(change), out now);
                // Only identities in Changes are checked. A profile that was absent at Plan time
                // but now exists, or one that was present but was deleted or edited, aborts before
                // anything is written.
                if (hadOriginal != exists || (hadOriginal && !Equal(original, now)))
                    throw new InvalidOperationException("A saved profile changed during import. Preview the backup again.");
            }
            ApplyCore(plan, BacnetSiteStore.SaveProfile, BacnetSiteStore.DeleteProfile);
        }

        internal static void ApplyCore(ImportPlan plan, Action<SiteConfiguration> save, Action<SiteConfiguration> delete)
        {
            // Every change is revalidated and tied to the plan's server before the first save, so
            // a bad entry stops the batch with nothing written.
            foreach (SiteConfiguration change in plan.Changes)
            {
                Record(change);
                if (!SameServer(plan.Server, change.Server))
                    throw new InvalidDataException("Profile server changed during import.");
            }

            // Restore every file touched by a failed batch before reporting the error.
            var applied = new List<SiteConfiguration>();
            try
            {
                foreach (SiteConfiguration change in plan.Changes)
                {
                    // Recorded before the call, so the entry whose save threw is also restored or
                    // deleted.
                    applied.Add(change);
                    save(change);
                }
            }
            catch (Exception ex)
            {
                var failures = new List<Exception> { ex };
                // Restores in reverse order, and each step has its own try so one failed restore
                // does not skip the rest.
                foreach (SiteConfiguration change in applied.AsEnumerable().Reverse())
                {
                    try
                    {
                        SiteConfiguration original;
                        if (plan.Originals.TryGetValue(Identity(change), out original)) save(original);
                        else delete(change);
                    }
                    catch (Exception rollback) { failures.Add(rollback); }
                }
                // Any entry beyond the first means a restore failed; the aggregate carries the
                // import error and every restore error.
                if (failures.Count > 1)
                    throw new IOException("Import failed and some settings could not be restored. Keep your backup and retry after correcting access to your saved profiles.", new AggregateException(failures));
                throw new IOException("Import failed. Previous saved profiles were restored.", ex);
            }
        }
    }
}
