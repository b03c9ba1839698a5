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
                Registry.CurrentUser.DeleteSubKeyTree(keyPath);
            }
        }
    }
}
