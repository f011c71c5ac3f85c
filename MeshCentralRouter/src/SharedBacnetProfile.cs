/*
 * Holds one saved BACnet connection profile as plain settable properties, with no validation,
 * defaults or behavior of its own.
 */
namespace MeshCentralRouter
{
    public sealed class SharedBacnetProfile
    {
        public string id { get; set; }
        public string name { get; set; }
        public string nodeid { get; set; }
        public string meshid { get; set; }
        public string bbmd { get; set; }
        public int port { get; set; }
        public bool enabled { get; set; }
        public int revision { get; set; }
        public string mode { get; set; }
        public int prefix { get; set; }
        public int network { get; set; }
    }
}
