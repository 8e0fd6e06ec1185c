/*
 * Declares plain field-only records: file entries with path, size and SHA-256 text, and a
 * versioned file list whose product label defaults to a fixed name.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace Engineering.EmployeeSetup{internal sealed class Member{public string path;public long bytes;public string sha256;}internal sealed class Installed{public string version;public Member[] files;public string product="EngineeringEmployee";}
/// <summary>
/// Pairs a link's path, target, working folder and icon with its earlier target and bytes and a
/// hash for afterward.
/// </summary>
internal sealed class LinkPlan{public string path;public string target;public string working;public string icon;public string beforeTarget;public byte[] before;public string afterHash;}
}
