/*
 * Defines the lease payload and the checks it must pass. Lease.Canonical writes a ten-field
 * pipe-separated record beginning with ALIB3, and Parse reads one back under strict bounds.
 * SignedLicense.Verify unwraps a three-line envelope, checks an RSA SHA-256 PKCS#1 signature over
 * the payload bytes, and then parses them; Usable adds the time window and device binding.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Renterix.Licensing
{
 public sealed class Lease
 {
  public string Product{get;set;}="";
  public int OrderId{get;set;}
  public DateTime ExpiresUtc{get;set;}
  public DateTime IssuedUtc{get;set;}
  public DateTime OfflineUntilUtc{get;set;}
  public string DeviceRaw{get;set;}="";
  public string StoredRaw{get;set;}="";
  public string[] Anchors{get;set;}=new string[0];
  public string Nonce{get;set;}="";
  public string Canonical()
  {
   // The device strings are Base64-encoded, so a pipe inside them cannot break the ten-field
   // split. Times are written as UTC ticks in invariant culture.
   return string.Join("|","ALIB3",Product,OrderId.ToString(CultureInfo.InvariantCulture),Ticks(ExpiresUtc),Ticks(IssuedUtc),Ticks(OfflineUntilUtc),B64(DeviceRaw),B64(StoredRaw),string.Join(",",Anchors),Nonce);
  }
  static string Ticks(DateTime d){return d.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);}
  static string B64(string s){return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));}
  public static Lease Parse(string text)
  {
   var p=text.Split('|');
   if(p.Length!=10||p[0]!="ALIB3"||(p[1]!="RENTERIX-BEAM"&&p[1]!="RENTERIX-QS"&&p[1]!="RENTERIX-ASD"&&p[1]!="RENTERIX-QS-REVIT")) throw new FormatException("Invalid license payload");
   var value=new Lease{Product=p[1],OrderId=int.Parse(p[2],CultureInfo.InvariantCulture),ExpiresUtc=Date(p[3]),IssuedUtc=Date(p[4]),OfflineUntilUtc=Date(p[5]),DeviceRaw=Encoding.UTF8.GetString(Convert.FromBase64String(p[6])),StoredRaw=Encoding.UTF8.GetString(Convert.FromBase64String(p[7])),Anchors=p[8].Split(new[]{','},StringSplitOptions.RemoveEmptyEntries),Nonce=p[9]};
   // The offline limit may not pass expiry or exceed issue time plus 31 days. For a lease issued
   // on day 0, an OfflineUntilUtc on day 32 is rejected.
   if(value.OrderId<=0||value.Nonce.Length!=32||!value.Nonce.All(Uri.IsHexDigit)||value.Anchors.Length>48||value.Anchors.Any(x=>x.Length!=64||!x.All(Uri.IsHexDigit))||value.DeviceRaw.Length>800||value.StoredRaw.Length>800||value.OfflineUntilUtc>value.ExpiresUtc||value.OfflineUntilUtc>value.IssuedUtc.AddDays(31)) throw new FormatException("Invalid license bounds");
   return value;
  }
  static DateTime Date(string s){return new DateTime(long.Parse(s,CultureInfo.InvariantCulture),DateTimeKind.Utc);}
 }
 public static class SignedLicense
 {
  /// <summary>
  /// Trims each line, so envelopes that differ only in line endings or padding hash the same.
  /// </summary>
  public static string EnvelopeHash(string envelope){return DeviceContract.Hash(string.Join("\n",envelope.Trim().Split('\n').Select(x=>x.Trim())));}
  public static Lease Verify(string envelope,string publicXml)
  {
   try
   {
    if(envelope==null||envelope.Length>16384) return null;
    var lines=envelope.Trim().Split('\n').Select(x=>x.Trim()).ToArray();
    if(lines.Length!=3||lines[0]!="#ALIBM3") return null;
    var bytes=Convert.FromBase64String(lines[1]);
    var signature=Convert.FromBase64String(lines[2]);
    // Keys under 2048 bits are rejected even when the signature checks out.
    using(var rsa=RSA.Create()){rsa.FromXmlString(publicXml);if(rsa.KeySize<2048||!rsa.VerifyData(bytes,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))return null;}
    // The strict UTF-8 decoder throws on invalid bytes; that exception, like any Parse error, is
    // caught below and turns into null.
    return Lease.Parse(new UTF8Encoding(false,true).GetString(bytes));
   }catch{return null;}
  }
  public static bool Usable(Lease l,HardwareSnapshot hardware,string product,DateTime now)
  {
   // The window runs from 5 minutes before issue up to the earliest of expiry, OfflineUntilUtc and
   // issue plus 7 days. A lease issued on day 0 with offline limit day 10 and expiry day 30 stays
   // usable until day 7.
   return l!=null&&l.Product==product&&now>=l.IssuedUtc.AddMinutes(-5)&&now<l.ExpiresUtc&&now<l.OfflineUntilUtc&&now<l.IssuedUtc.AddDays(7)&&DeviceContract.BoundTo(hardware,l.DeviceRaw,l.Anchors);
  }
 }
}
