/*
 * Maps shared BACnet profiles from MeshCentral onto locally saved SiteConfiguration entries.
 * Prepare validates one shared profile, reuses the linked local entry's ProfileId or derives a new
 * one, and rejects revision conflicts and changes to the active session. Preview calls it without
 * saving, Upsert saves one profile when it differs, and ApplyCatalog syncs a whole catalog: it
 * saves changes, deletes stale shared entries, and restores touched entries if a store call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.Bacnet;

namespace MeshCentralRouter
{
    public static class BacnetSharedProfiles
    {
        public const int MaxCatalogProfiles = 512;

        /// <summary>
        /// Compares the connection settings but not Server, ProfileId, SharedProfileId or revision;
        /// a null ConnectionMode counts as "bbmd".
        /// </summary>
        public static bool SameSettings(SiteConfiguration left, SiteConfiguration right)
        {
            return left.BuildingId == right.BuildingId && left.MeshNodeId == right.MeshNodeId &&
                   left.Name == right.Name && left.BbmdIp == right.BbmdIp &&
                   left.BbmdPort == right.BbmdPort && left.Enabled == right.Enabled &&
                   (left.ConnectionMode ?? "bbmd") == (right.ConnectionMode ?? "bbmd") &&
                   left.SubnetPrefixLength == right.SubnetPrefixLength &&
                   left.SiteNetworkNumber == right.SiteNetworkNumber;
        }

        /// <summary>
        /// When sharedIndex and localIds are given, lookups use them instead of scanning saved.
        /// allowDisabled lets disabled profiles through.
        /// </summary>
        static SiteConfiguration Prepare(string server, string expectedNode, SharedBacnetProfile profile,
            IList<SiteConfiguration> saved, string activeSiteId, bool allowDisabled,
            Dictionary<string, SiteConfiguration> sharedIndex = null, HashSet<string> localIds = null)
        {
            // ApplyCatalog passes the profile's own nodeid as expectedNode, so only a null profile
            // or a disabled one (when not allowed) fails there.
            if (profile == null || profile.nodeid != expectedNode || (!allowDisabled && !profile.enabled))
                throw new InvalidOperationException("The shared profile is unavailable or disabled.");

            var candidate = new SiteConfiguration
            {
                Server = server,
                BuildingId = profile.meshid,
                MeshNodeId = profile.nodeid,
                Name = profile.name,
                BbmdIp = profile.bbmd,
                BbmdPort = profile.port,
                Enabled = profile.enabled,
                SharedProfileId = profile.id,
                SharedProfileRevision = profile.revision,
                ConnectionMode = profile.mode,
                SubnetPrefixLength = profile.prefix,
                SiteNetworkNumber = profile.network
            };
            candidate.Validate();

            SiteConfiguration existing;
            if (sharedIndex != null) sharedIndex.TryGetValue(profile.id, out existing);
            else
            {
                // Without an index, more than one local entry linked to the same shared id is an
                // error.
                var matches = saved.Where(s => s.SharedProfileId == profile.id).ToArray();
                if (matches.Length > 1) throw new InvalidOperationException("More than one local entry is linked to this shared profile.");
                existing = matches.SingleOrDefault();
            }
            // A new entry takes the first 32 characters of the store key for "shared/" plus the
            // shared id, lowercased.
            candidate.ProfileId = existing?.ProfileId ??
                BacnetSiteStore.Key(server, "shared/" + profile.id).Substring(0, 32).ToLowerInvariant();
            // Runs only for an unlinked profile whose derived id is already used locally. It tries
            // suffixes /1 through /16; if "/16" still collides, attempt 17 throws.
            for (int attempt = 1;
                 existing == null && (localIds != null ? localIds.Contains(candidate.ProfileId) : saved.Any(s => s.ProfileId == candidate.ProfileId));
                 attempt++)
            {
                if (attempt > 16)
                    throw new InvalidOperationException("A different local profile already uses this identity.");
                candidate.ProfileId = BacnetSiteStore.Key(server, "shared/" + profile.id + "/" + attempt)
                    .Substring(0, 32).ToLowerInvariant();
            }
            if (existing != null)
            {
                bool sameSettings = SameSettings(existing, candidate);
                // Rejects a changed node, a lower revision, or the same revision with different
                // settings. For example, if revision 5 is saved, revision 4 throws, revision 5
                // with equal settings passes, and revision 6 with new settings is accepted.
                if (existing.MeshNodeId != candidate.MeshNodeId ||
                    profile.revision < existing.SharedProfileRevision ||
                    (profile.revision == existing.SharedProfileRevision && !sameSettings))
                    throw new InvalidOperationException("The shared profile response conflicts with its saved revision. Refresh MeshCentral and try again.");
                // The entry whose SessionIdentity equals activeSiteId may not take new settings
                // here.
                if (existing.SessionIdentity == activeSiteId && !SameSettings(existing, candidate))
                    throw new InvalidOperationException("This active profile has changed in MeshCentral. Disconnect it, then open the profile again to update the saved settings.");
            }

            return candidate;
        }

        /// <summary>Validate a previewed link without changing any local state.</summary>
        public static SiteConfiguration Preview(string server, string expectedNode, SharedBacnetProfile profile)
        {
            return Prepare(server, expectedNode, profile, BacnetSiteStore.List(server), null, false);
        }

        /// <summary>Validate one web profile response and save it when it differs from the local copy.</summary>
        public static SiteConfiguration Upsert(string server, string expectedNode, SharedBacnetProfile profile, string activeSiteId)
        {
            IList<SiteConfiguration> existing = BacnetSiteStore.List(server);
            SiteConfiguration prepared = Prepare(server, expectedNode, profile, existing, activeSiteId, false);
            // Saves only when the entry is new, its settings differ, or only its revision changed;
            // the prepared entry is returned either way.
            SiteConfiguration current = existing.FirstOrDefault(s => s.ProfileId == prepared.ProfileId);
            if (current == null || !SameSettings(current, prepared) ||
                current.SharedProfileRevision != prepared.SharedProfileRevision)
                BacnetSiteStore.SaveProfile(prepared);
            return prepared;
        }

        /// <summary>Apply an inventory snapshot to one account's local store, restoring it on failure.</summary>
        public static int ApplyCatalog(string server, IEnumerable<SharedBacnetProfile> catalog, string activeSiteId)
        {
            var profiles = catalog.Take(MaxCatalogProfiles + 1).ToArray();
            // A null profile counts as a null id, so two nulls fail the distinct check.
            if (profiles.Length > MaxCatalogProfiles ||
                profiles.Select(p => p?.id).Distinct().Count() != profiles.Length)
                throw new InvalidOperationException("Invalid or oversized web profile catalog.");

            IList<SiteConfiguration> saved = BacnetSiteStore.List(server);
            var changes = new List<SiteConfiguration>();
            int blocked = 0;
            // ToDictionary throws if saved entries share a ProfileId or a SharedProfileId.
            var savedByProfileId = saved.ToDictionary(s => s.ProfileId);
            var savedBySharedId = saved.Where(s => s.SharedProfileId != null)
                .ToDictionary(s => s.SharedProfileId);
            var knownLocalIds = new HashSet<string>(savedByProfileId.Keys);
            foreach (SharedBacnetProfile profile in profiles)
            {
                SiteConfiguration candidate = Prepare(server, profile?.nodeid, profile, saved, null, true,
                    savedBySharedId, knownLocalIds);
                // Reserves the id so a later catalog entry cannot derive the same one.
                knownLocalIds.Add(candidate.ProfileId);
                SiteConfiguration current;
                savedByProfileId.TryGetValue(candidate.ProfileId, out current);
                // Prepare got a null activeSiteId here, so an active entry with changed settings
                // is skipped and counted rather than aborting the catalog.
                if (current != null && current.SessionIdentity == activeSiteId && !SameSettings(current, candidate))
                {
                    blocked++;
                    continue;
                }
                if (current == null || !SameSettings(current, candidate) ||
                    current.SharedProfileRevision != candidate.SharedProfileRevision)
                    changes.Add(candidate);
            }

            var liveIds = new HashSet<string>(profiles.Select(p => p.id));
            // Removes linked entries whose shared profile has left the catalog, sparing the active
            // one.
            SiteConfiguration[] removals = saved.Where(s => s.SharedProfileId != null &&
                !liveIds.Contains(s.SharedProfileId) && s.SessionIdentity != activeSiteId).ToArray();
            var applied = new List<string>();
            try
            {
                foreach (SiteConfiguration candidate in changes)
                {
                    // The id is recorded before the call, so the failing entry is restored too.
                    applied.Add(candidate.ProfileId);
                    BacnetSiteStore.SaveProfile(candidate);
                }
                foreach (SiteConfiguration removed in removals)
                {
                    applied.Add(removed.ProfileId);
                    BacnetSiteStore.DeleteProfile(removed);
                }
            }
            catch
            {
                // Restore every touched local profile to its state before this catalog was applied.
                foreach (string id in applied.AsEnumerable().Reverse().Distinct())
                {
                    SiteConfiguration previous;
                    // Ids that existed before are saved back as they were; new ones are deleted
                    // through their candidate in changes. Distinct after Reverse restores each id
                    // once.
                    if (savedByProfileId.TryGetValue(id, out previous)) BacnetSiteStore.SaveProfile(previous);
                    else BacnetSiteStore.DeleteProfile(changes.First(s => s.ProfileId == id));
                }
                throw;
            }
            // Blocked active entries are reported as a count, not an error.
            return blocked;
        }
    }
}
