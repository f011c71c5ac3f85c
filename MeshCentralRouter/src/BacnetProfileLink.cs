/*
 * Parses a custom-scheme link into a profile id, a node id and a connect flag, rejecting any link
 * that departs from one strict shape.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace MeshCentralRouter
{
    /// <summary>
    /// Validated representation of a BACnet Router custom-URI link.
    /// </summary>
    public sealed class BacnetProfileLink
    {
        public string ProfileId { get; private set; }
        public string NodeId { get; private set; }
        public bool Connect { get; private set; }

        public static BacnetProfileLink Parse(Uri uri)
        {
            // The host is not checked; the scheme, the absence of user info and fragment, and the
            // path ending are.
            if (uri == null || uri.Scheme != "mcrouter" || uri.UserInfo.Length != 0 ||
                uri.Fragment.Length != 0 || !uri.AbsolutePath.EndsWith("/control.ashx", StringComparison.Ordinal))
                throw new ArgumentException("Invalid BACnet Router link.");

            NameValueCollection values = HttpUtility.ParseQueryString(uri.Query);
            Guid guid;
            string profileId = values["bacnetprofile"];
            string node = values["bacnetnode"];
            // GetValues returns null for a missing key, and null is not equal to 1, so each of
            // bacnetprofile and bacnetnode must appear exactly once. The profile must be a
            // non-empty 32-hex-digit GUID; the node must start with "node/", be at most 256
            // characters and contain no control characters.
            if (values.GetValues("bacnetprofile")?.Length != 1 ||
                values.GetValues("bacnetnode")?.Length != 1 ||
                !Guid.TryParseExact(profileId, "N", out guid) || guid == Guid.Empty ||
                node == null || !node.StartsWith("node/", StringComparison.Ordinal) ||
                node.Length > 256 || node.Any(char.IsControl))
                throw new ArgumentException("Invalid BACnet profile link. Open the profile again from MeshCentral.");
            string connect = values["bacnetconnect"];
            // bacnetconnect is optional and may appear at most once; when it is absent, Connect is
            // false.
            if (values.GetValues("bacnetconnect")?.Length > 1 ||
                (connect != null && connect != "0" && connect != "1"))
                throw new ArgumentException("Invalid BACnet connection action.");
            // Reformatting the parsed GUID yields a lowercase canonical ProfileId whatever case
            // the link used.
            return new BacnetProfileLink { ProfileId = guid.ToString("N"), NodeId = node, Connect = connect == "1" };
        }
    }
}
