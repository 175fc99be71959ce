/*
 * Defines the data shapes exchanged in a lease check. A request carries the product, client
 * version, nonce, hardware snapshot, current and parent lease, and legacy file names. A result
 * carries the lease, a status, and envelope, denial and upgrade text.
 */
using System;
using System.Collections.Concurrent;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Vendor.Licensing {
    /// <summary>
    /// Every string and array member starts non-null, so an unfilled request holds empty values
    /// rather than nulls.
    /// </summary>
    public sealed class LeaseRequest { public string Product{get;set;}="VND-BEAM"; public string ClientVersion{get;set;}=""; public string Nonce{get;set;}=""; public HardwareSnapshot Hardware{get;set;}=new HardwareSnapshot(); public string Lease{get;set;}=""; public string[] LegacyFiles{get;set;}=Array.Empty<string>(); public string ParentLease{get;set;}=""; }
    /// <summary>
    /// Status starts as NEED_ONLINE, so a result whose status is never set reports that value.
    /// </summary>
    public sealed class LicenseResult { public Lease Lease{get;set;} public string Status{get;set;}="NEED_ONLINE"; public string Envelope{get;set;}=""; public string Denial{get;set;}=""; public string Upgrade{get;set;}=""; }
}
