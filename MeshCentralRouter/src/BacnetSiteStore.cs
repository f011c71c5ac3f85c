/*
 * Stores BACnet site settings as JSON in the current user's registry, under subkeys named by a
 * SHA-256 of the normalized server and a building or profile ID. Load and Save handle per-building
 * entries under Root. SaveProfile, DeleteProfile and List handle profiles under Profiles. List
 * first copies unmigrated building entries into profiles and marks them, then returns the profiles
 * for one server. Every read is size-capped and validated, and is checked against the key it was
 * found under.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using ElneNia.Bacnet;

namespace MeshCentralRouter
{
    public static class BacnetSiteStore
    {
        /// <summary>
        /// Each subkey is named by Key(server, building) and holds one Configuration string value.
        /// </summary>
        private const string Root = @"SOFTWARE\Open Source\MeshCentral Router\BACnet\Sites";
        /// <summary>
        /// Each subkey is named by Key(server, profileId), with the profile ID hashed in place of
        /// the building ID.
        /// </summary>
        private const string Profiles = @"SOFTWARE\Open Source\MeshCentral Router\BACnet\Profiles";
        /// <summary>
        /// Server is trimmed, stripped of trailing slashes and lower-cased so equivalent URLs map
        /// to one key; the building ID is kept case-sensitive. The result is 64 upper-case hex
        /// characters.
        /// </summary>
        public static string Key(string server, string building)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    server.Trim().TrimEnd('/').ToLowerInvariant() + "\n" + building))).Replace("-", "");
        }
        public static SiteConfiguration Load(string server, string building)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Root + @"\" + Key(server, building)))
            {
                // A site that was never saved yields null rather than an exception.
                if (key == null) return null;
                var json = Convert.ToString(key.GetValue("Configuration"));
                // The 32768-character cap is checked before the JSON is deserialized.
                if (json.Length > 32768)
                    throw new InvalidOperationException("Saved BACnet configuration is too large.");
                var value = new JavaScriptSerializer().Deserialize<SiteConfiguration>(json);
                value.Validate();
                // The stored content must hash to the key it was found under, so a value copied
                // between keys is refused.
                if (Key(value.Server, value.BuildingId) != Key(server, building))
                    throw new InvalidOperationException("BACnet configuration belongs to another building/server.");
                return value;
            }
        }
        public static void Save(SiteConfiguration value)
        {
            // A value with a profile ID is stored as a profile, not as a per-building site.
            if (value.ProfileId != null) { SaveProfile(value); return; }
            value.Validate();
            // CreateSubKey opens the key if it already exists, so saving the same server and
            // building again replaces the earlier JSON.
            using (var key = Registry.CurrentUser.CreateSubKey(Root + @"\" + Key(value.Server, value.BuildingId)))
                key.SetValue("Configuration",
                    new JavaScriptSerializer().Serialize(value), RegistryValueKind.String);
        }

        /// <summary>
        /// Read is used only by List and does no identity check of its own, so each caller compares
        /// the subkey name itself.
        /// </summary>
        private static SiteConfiguration Read(RegistryKey key)
        {
            var json = Convert.ToString(key.GetValue("Configuration"));
            if (json.Length > 32768)
                throw new InvalidOperationException("Saved BACnet configuration is too large.");
            var value = new JavaScriptSerializer().Deserialize<SiteConfiguration>(json);
            if (value == null) throw new InvalidOperationException("Empty BACnet profile.");
            value.Validate();
            return value;
        }

        public static IList<SiteConfiguration> List(string server)
        {
            // A null or empty server returns an empty list without touching the registry.
            if (string.IsNullOrEmpty(server)) return new List<SiteConfiguration>();
            // The key is opened writable because the MigratedProfile marker is written back to
            // each entry.
            using (var sites = Registry.CurrentUser.OpenSubKey(Root, true))
            {
                // Migrates old per-building entries into profiles once; the MigratedProfile marker
                // makes later calls skip them, and an existing profile is never overwritten.
                if (sites != null) foreach (var name in sites.GetSubKeyNames())
                    using (var key = sites.OpenSubKey(name, true))
                    {
                        if (key.GetValue("MigratedProfile") != null) continue;
                        // Read runs before the server filter, so one unreadable entry belonging to
                        // any server makes the whole List call throw.
                        var value = Read(key);
                        // Both keys share the building ID, so this compares only the normalized
                        // server.
                        if (Key(value.Server, value.BuildingId) != Key(server, value.BuildingId))
                            continue;
                        if (!string.Equals(name, Key(value.Server, value.BuildingId), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                "Saved BACnet building identity is invalid.");
                        // The profile ID is the first 32 characters of the site key, lower-cased.
                        value.ProfileId = name.Substring(0, 32).ToLowerInvariant();
                        // Since value.Server normalizes to server, this opens the same key that
                        // SaveProfile would write.
                        using (var existing = Registry.CurrentUser.OpenSubKey(
                            Profiles + @"\" + Key(server, value.ProfileId)))
                        { if (existing == null) SaveProfile(value); }
                        // The marker is set even when an existing profile was kept, so that entry
                        // is not examined on later calls.
                        key.SetValue("MigratedProfile", value.ProfileId);
                    }
            }
            var values = new List<SiteConfiguration>();
            // This key is opened read-only, because profiles are only read here.
            using (var parent = Registry.CurrentUser.OpenSubKey(Profiles))
            {
                if (parent != null) foreach (var name in parent.GetSubKeyNames())
                    using (var key = parent.OpenSubKey(name))
                    {
                        var value = Read(key);
                        // A profile is accepted only if its subkey name equals the hash of its own
                        // stored server and profile ID.
                        if (value.ProfileId == null ||
                            !string.Equals(name, Key(value.Server, value.ProfileId), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                "Saved BACnet profile identity is invalid.");
                        // Only profiles whose normalized server equals the requested one are
                        // returned.
                        if (Key(value.Server, value.ProfileId) == Key(server, value.ProfileId))
                            values.Add(value);
                    }
            }
            // Profiles without a name sort by their BBMD address.
            return values.OrderBy(v => v.Name ?? v.BbmdIp,
                StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static void SaveProfile(SiteConfiguration value)
        {
            value.Validate();
            if (value.ProfileId == null)
                throw new ArgumentException("BACnet profile identity is required.");
            // An existing profile with the same server and ID is replaced.
            using (var key = Registry.CurrentUser.CreateSubKey(
                Profiles + @"\" + Key(value.Server, value.ProfileId)))
                key.SetValue("Configuration",
                    new JavaScriptSerializer().Serialize(value), RegistryValueKind.String);
        }

        public static void DeleteProfile(SiteConfiguration value)
        {
            value.Validate();
            if (value.ProfileId == null)
                throw new ArgumentException("BACnet profile identity is required.");
            // Passing false means a missing profile does not throw. A migrated site entry keeps
            // its marker, so List does not recreate the deleted profile.
            Registry.CurrentUser.DeleteSubKeyTree(
                Profiles + @"\" + Key(value.Server, value.ProfileId), false);
        }
    }
}
