/*
 * Checks that LauncherFiles.UnloadableLibrary finds the file name of a launcher library whose load
 * failed, even inside reflection and type-initializer wrappers, and returns null for a framework
 * assembly or a plain file.
 */
using System;
using System.IO;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>The launcher's own files: App's crash dialog names a launcher library that failed to load.</summary>
    public class LauncherFilesTests
    {
        [Fact]
        public void TheCrashDialogNamesOnlyALauncherLibraryThatFailedToLoad()
        {
            // FileName holds a full assembly display name; the expected answer is its simple name
            // plus ".dll", found two inner exceptions deep.
            var missing = new FileNotFoundException("Could not load", "Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed");
            Assert.Equal("Newtonsoft.Json.dll", LauncherFiles.UnloadableLibrary(
                new System.Reflection.TargetInvocationException(new TypeInitializationException("Quavilia.Libs.ApiHandler", missing))));
            Assert.Null(LauncherFiles.UnloadableLibrary(new FileNotFoundException("Could not load",
                "PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35")));
            Assert.Null(LauncherFiles.UnloadableLibrary(new FileNotFoundException("Not found", "launcherSettings.json")));
        }
    }
}
