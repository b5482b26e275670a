/*
 * Parses update-release JSON and validates each field: version, SHA-256 hex, a public https URL, a
 * size up to 200 MiB, and optional notes. It also defines the install and cache paths and the path
 * and version comparisons used by setup. SignalName builds the per-user, per-directory name of the
 * shutdown event. A downloaded package is checked against the release's size and hash, and a
 * download folder is deleted only when it is a GUID-named child of the cache.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Globalization;

namespace LansaLin.Updating {
    internal sealed class ClientUpdateRelease {
        internal string VersionText; internal Version Version; internal string Sha256, Notes; internal Uri DownloadUri; internal long Size;
        internal static Version ParseVersion(string text) { Version parsed; if (text==null || !Regex.IsMatch(text,@"^\d+\.\d+\.\d+(\.\d+)?$") || !Version.TryParse(text,out parsed)) throw new InvalidDataException("업데이트 버전 정보가 올바르지 않습니다."); return new Version(parsed.Major,parsed.Minor,parsed.Build,Math.Max(0,parsed.Revision)); }
        internal static ClientUpdateRelease Parse(string json) {
            // The serializer limits input to 32768 characters and nesting to 8 levels; a JSON null
            // gives a null dictionary and is rejected.
            var serializer=new JavaScriptSerializer{MaxJsonLength=32768,RecursionLimit=8}; var data=serializer.Deserialize<Dictionary<string,object>>(json); if (data==null) throw new InvalidDataException("업데이트 정보가 없습니다.");
            var result=new ClientUpdateRelease(); result.VersionText=Text(data,"version"); result.Version=ParseVersion(result.VersionText); result.Sha256=Text(data,"sha256"); if (!Regex.IsMatch(result.Sha256,@"^[0-9a-fA-F]{64}$")) throw new InvalidDataException("업데이트 검증 정보가 올바르지 않습니다.");
            // The size is formatted with the invariant culture and parsed as long, so a numeric or
            // string integer works but 1.5 fails; it must be between 1 and 209715200 bytes.
            result.DownloadUri=ParsePublicUrl(Text(data,"url")); object size; if (!data.TryGetValue("size",out size) || !long.TryParse(Convert.ToString(size,CultureInfo.InvariantCulture),out result.Size) || result.Size<=0 || result.Size>200L*1024*1024) throw new InvalidDataException("업데이트 파일 크기가 올바르지 않습니다."); object notes; result.Notes=data.TryGetValue("notes",out notes) && notes is string ? (string)notes : "";
            // Notes are optional, a non-string value becomes empty, and text longer than 2000
            // characters is cut to that length.
            if (result.Notes.Length>2000) result.Notes=result.Notes.Substring(0,2000); return result;
        }
        internal static Uri ParsePublicUrl(string text) { Uri uri; if (text==null || text.Length>2048 || !Regex.IsMatch(text,@"\Ahttps://[^?#\\\x00-\x20\x7f-\uffff]+\z") || !Uri.TryCreate(text,UriKind.Absolute,out uri) || uri.Scheme!=Uri.UriSchemeHttps || uri.UserInfo.Length!=0) throw new InvalidDataException("클라이언트 배포 주소가 올바르지 않습니다."); return uri; }
        private static string Text(Dictionary<string,object> data,string key) { object value; if (!data.TryGetValue(key,out value) || !(value is string)) throw new InvalidDataException("업데이트 정보가 올바르지 않습니다."); return (string)value; }
    }
    internal static class ClientUpdateProtocol {
        internal const string SiteDirectoryUrl="https://updates.example/site-server.php";
        internal static string InstallDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","LansaLin2027"); } }
        internal static string CacheDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LansaLin2027","Updates"); } }
        internal static string InstalledExe { get { return Path.Combine(InstallDirectory,"LansaLin2027.exe"); } }
        /// <summary>
        /// Ignores trailing separators and case, e.g. "C:\A\" equals "c:\a".
        /// </summary>
        internal static bool SamePath(string left,string right) {
            string first=Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar), second=Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(first,second,StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The incoming version must equal the expected one and be strictly newer: 1.2.4 against
        /// expected 1.2.4 and current 1.2.3 passes, but current 1.2.4 fails.
        /// </summary>
        internal static void ValidateUpgrade(string incoming,string expected,string current) { Version next=ClientUpdateRelease.ParseVersion(incoming); if (next!=ClientUpdateRelease.ParseVersion(expected) || next<=ClientUpdateRelease.ParseVersion(current)) throw new InvalidDataException("현재 버전보다 새로운 올바른 설치본이 아닙니다."); }
        /// <summary>
        /// The name is scoped to the Local namespace and hashes the user SID (the user name where
        /// the runtime has no SID) together with the upper-cased, trimmed install path, so different
        /// users or install locations never share a shutdown signal.
        /// </summary>
        internal static string SignalName(string directory) { string user; try { user=WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { user=Environment.UserName; } string basis=user+"|"+Path.GetFullPath(directory).TrimEnd('\\').ToUpperInvariant(); using(var sha=SHA256.Create()) return @"Local\LansaLin2027Update-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(basis))).Replace("-",""); }
        /// <summary>
        /// The length is compared first and short-circuits, so a size mismatch fails without
        /// hashing; hex case is ignored.
        /// </summary>
        internal static void VerifyPackage(string path,ClientUpdateRelease release) { using(var input=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read)) using(var sha=SHA256.Create()) if (input.Length!=release.Size || !string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-",""),release.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("다운로드한 업데이트 파일을 검증하지 못했습니다."); }
        internal static void DeleteDownload(string directory) {
            var root=Path.GetFullPath(CacheDirectory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var child=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar); Guid download;
            // Silently does nothing unless the folder is a direct child of CacheDirectory named by
            // a 32-digit GUID in "N" format.
            if (!child.StartsWith(root,StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(child),"N",out download) || !SamePath(Path.GetDirectoryName(child),CacheDirectory)) return;
            // Gives up if the folder or any existing ancestor up to the drive root is a reparse
            // point.
            for (var current=child; current!=null; current=Path.GetDirectoryName(current)) if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint)!=0) return;
            try {
                // Only the update executable is removed and the folder is deleted only if it is
                // then empty; IO and access errors, including a missing folder, are ignored.
                File.Delete(Path.Combine(child,"LansaLin2027-Update.exe"));
                if (Directory.Exists(child) && Directory.GetFileSystemEntries(child).Length==0) Directory.Delete(child,false);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
