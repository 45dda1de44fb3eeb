using System;
using System.Collections.Generic;
using System.IO;

namespace DORROLIX.Shared.Patch
{
    /// <summary>기본 폴더의 Setup·패치 산출물 파일을 정리한다.</summary>
    public static class PatchArtifactCleaner
    {
        /// <summary>기본 폴더에서 정리 대상 산출물 파일을 삭제한다.</summary>
        public static void CleanupPatchArtifacts(string baseDir)
        {
            if (!Directory.Exists(baseDir))
                return;

            // Only files directly in baseDir are checked; subfolders are never touched.
            foreach (var fi in new DirectoryInfo(baseDir).GetFiles())
            {
                if (!IsCleanupArtifact(fi.Name))
                    continue;

                // Failures are ignored, so one locked file does not stop the rest of the cleanup.
                SafeDelete.TryDeleteFile(fi.FullName);
            }
        }

        /// <summary>레거시 배포 루트 Setup 산출물 정리.</summary>
        public static void CleanupLegacySetupExe(string baseDir)
        {
            SafeDelete.TryDeleteFile(Path.Combine(baseDir, ResourceStrings.bf()));
            SafeDelete.TryDeleteFile(Path.Combine(baseDir, ResourceStrings.bG()));
            SafeDelete.TryDeleteFile(Path.Combine(baseDir, ResourceStrings.bg()));
        }

        public static void CleanupVersionedSetupArtifacts(string baseDir, string version)
        {
            // Without a version the stem would be only the prefix and suffix, so a blank version
            // deletes nothing.
            if (string.IsNullOrWhiteSpace(version))
                return;

            foreach (var path in GetVersionedSetupPaths(baseDir, version))
                SafeDelete.TryDeleteFile(path);
        }

        public static void CleanupVersionedSetupPartialArtifacts(string baseDir, string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return;

            var stem = SetupStem(version);
            SafeDelete.TryDeleteFile(Path.Combine(baseDir, stem + ResourceStrings.bH()));
            SafeDelete.TryDeleteFile(Path.Combine(baseDir, stem + ResourceStrings.bh()));
        }

        static string SetupStem(string version)
        {
            return ResourceStrings.bI() + version + ResourceStrings.bi();
        }

        static IEnumerable<string> GetVersionedSetupPaths(string baseDir, string version)
        {
            var stem = SetupStem(version);
            yield return Path.Combine(baseDir, stem);
            yield return Path.Combine(baseDir, stem + ResourceStrings.bH());
            yield return Path.Combine(baseDir, stem + ResourceStrings.bh());
        }

        static bool IsCleanupArtifact(string name)
        {
            // Matches three fixed names, or any name with the setup prefix followed by one of
            // three suffixes, whatever version sits between them.
            return name.Equals(ResourceStrings.bf(), StringComparison.OrdinalIgnoreCase)
                   || name.Equals(ResourceStrings.bG(), StringComparison.OrdinalIgnoreCase)
                   || name.Equals(ResourceStrings.bg(), StringComparison.OrdinalIgnoreCase)
                   || (name.StartsWith(ResourceStrings.bI(), StringComparison.OrdinalIgnoreCase)
                       && (name.EndsWith(ResourceStrings.bi(), StringComparison.OrdinalIgnoreCase)
                           || name.EndsWith(ResourceStrings.bJ(), StringComparison.OrdinalIgnoreCase)
                           || name.EndsWith(ResourceStrings.bj(), StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>파일 삭제 헬퍼 (읽기 전용 속성 해제 후 삭제, 실패 시 false)</summary>
    public static class SafeDelete
    {
        /// <summary>
        /// Returns false when the file is absent, so callers cannot tell "already gone" from
        /// "delete failed".
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return false;

                // The read-only flag is cleared first, because File.Delete fails on read-only
                // files.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch { return false; }
        }
    }
}
