/*
 * Tests two static entry points of SnagItADMgr. Loading an assembly into a separate app domain
 * must return zero both when no CLSID key exists under HKCU and when InprocServer32 holds only a
 * CodeBase value. Shadow-copy setup, run inside a fresh app domain, must report errRegisterSuccess
 * and turn that domain's ShadowCopyFiles from false to true. Registry and domain changes are
 * undone in finally blocks.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace SnagItADMgr.Tests
{
    public class SnagItADMgrTests
    {
        /////////////////////////////////////////////////////////////////////////////
        [Fact]
        public void LoadAssemblyIntoSeparateAppDomainGivesZeroWithoutCodeBaseOrClass()
        {
            // A new uppercase braced GUID cannot match an existing registration, so the first call
            // sees no key at all.
            string guid = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            string keyPath = "Software\\Classes\\CLSID\\" + guid;

            Assert.Equal(0, SnagItADMgr.LoadAssemblyIntoSeparateAppDomain(guid));

            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath + "\\InprocServer32"))
                {
                    key.SetValue("CodeBase", "file:///tmp/Output.dll");
                }

                Assert.Equal(0, SnagItADMgr.LoadAssemblyIntoSeparateAppDomain(guid));
            }
            finally
            {
                // Removes the whole CLSID subtree so no later run finds it.
                Registry.CurrentUser.DeleteSubKeyTree(keyPath);
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        [Fact]
        public void SetupShadowCopyOnDefaultAppDomainTurnsShadowCopyingOn()
        {
            AppDomainSetup ads = new AppDomainSetup();
            ads.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            // ShadowCopyFiles is checked on this new domain before and after DoCallBack, so the
            // change never lands in the runner's own domain.
            AppDomain appDomain = AppDomain.CreateDomain("Shadow copy test", null, ads);

            try
            {
                Assert.False(appDomain.ShadowCopyFiles);
                appDomain.DoCallBack(SetupShadowCopy);
                Assert.True(appDomain.ShadowCopyFiles);
            }
            finally
            {
                AppDomain.Unload(appDomain);
            }
        }

        /// <summary>
        /// DoCallBack runs this static method inside the other domain, passing an empty string to
        /// the entry point.
        /// </summary>
        private static void SetupShadowCopy()
        {
            Assert.Equal(SnagItADMgr.errRegisterSuccess, SnagItADMgr.SetupShadowCopyOnDefaultAppDomain(""));
        }
    }
}
