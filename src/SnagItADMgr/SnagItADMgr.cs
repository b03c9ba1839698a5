/*
 * Registers, unregisters and instantiates COM-visible managed dlls, each in a separate app domain
 * with shadow copying on, so the domain loads copies of the dlls instead of the files in place.
 * Registering and unregistering build a throwaway domain, create a SeparateAppDomainClass proxy in
 * it, do the work there and unload the domain. LoadAssemblyIntoSeparateAppDomain reads a CLSID's
 * CodeBase and Class from the registry. It then creates the object in a domain cached per
 * lower-cased dll path and returns its IUnknown pointer as an int. UnregisterAssembly unloads the
 * cached domain for its path before unregistering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security;
using System.Security.Policy;

namespace SnagItADMgr
{
    public class SnagItADMgr
    {
        public const int errRegisterSuccess = 0;
        public const int errRegisterFailed = 1;
        public const int errRegisterFailedDependency = 2;

        // key is path of assembly, value is instance of AppDomain
        private static Dictionary<string, AppDomain> m_AssemblyPathtoAppDomain = new Dictionary<string, AppDomain>();


        /////////////////////////////////////////////////////////////////////////////
        public static int SetupShadowCopyOnDefaultAppDomain(string dllpath)
        {
            // Turns on shadow copying for the calling domain and reports success.
            AppDomain.CurrentDomain.SetShadowCopyFiles();
            return errRegisterSuccess;
        }

        /////////////////////////////////////////////////////////////////////////////
        public static int RegisterAssembly(string dllpath)
        {
            string dllDir  = Path.GetDirectoryName(dllpath);
            string dllFile = Path.GetFileName(dllpath);
            string dllName = Path.GetFileNameWithoutExtension(dllpath);

            // create temp app domain to do the register
            Evidence             evidence        = new Evidence();
            // MyComputer zone evidence places the new domain in the local-machine security zone.
            evidence.AddHost(new Zone( SecurityZone.MyComputer));

            AppDomainSetup         ads         = new AppDomainSetup();
            String baseDir =   System.AppDomain.CurrentDomain.BaseDirectory;
            // The child domain probes the caller's base directory, which is where
            // CreateInstanceAndUnwrap below must find the assembly holding SeparateAppDomainClass.
            // The dll's own folder is applied later, inside the child.
            ads.ApplicationBase = baseDir;
            ads.ShadowCopyFiles = "true";
            AppDomain appDomain = AppDomain.CreateDomain( "New AppDomain", evidence, ads );

            int ret = errRegisterSuccess;

            try
            {
                // The instance lives in the child domain, and calls on it go through a remoting
                // proxy, so the dll load and the base-directory change stay out of the caller's
                // domain.
                SeparateAppDomainClass obj =
                                       (SeparateAppDomainClass)appDomain.CreateInstanceAndUnwrap("SnagItADMgr",
                                       "SnagItADMgr.SeparateAppDomainClass");

                // ret carries 0, 1 or 2 back across the domain boundary.
                ret = obj.RegisterAssembly(dllpath);
            }
            catch (Exception e)
            {
                string errMsg = Path.GetFileNameWithoutExtension(dllpath);
                errMsg += " Output Install Failed";

                string msg = "Exception : " + e.Message;
                System.Windows.Forms.MessageBox.Show(msg, errMsg);
                // Only failures in creating the proxy or in crossing the boundary arrive here,
                // because the inner method catches its own exceptions.
                ret = errRegisterFailed;
            }

            // Runs after both success and failure, since the catch does not return. Unloading the
            // child domain drops the dll assembly loaded in it.
            AppDomain.Unload( appDomain );

            return ret;
        }

        /////////////////////////////////////////////////////////////////////////////
        public static int UnregisterAssembly(string dllpath)
        {
            // unload any app domain that is keyed to the filename
            UnloadAppDomainFor(dllpath);

            string dllDir  = Path.GetDirectoryName(dllpath);
            string dllFile = Path.GetFileName(dllpath);
            string dllName = Path.GetFileNameWithoutExtension(dllpath);

            // create temp app domain to do the unregister
            Evidence             evidence        = new Evidence();
            evidence.AddHost(new Zone( SecurityZone.MyComputer));

            AppDomainSetup         ads         = new AppDomainSetup();
            String baseDir =   System.AppDomain.CurrentDomain.BaseDirectory;
            ads.ApplicationBase = baseDir;
            ads.ShadowCopyFiles = "true";
            // Same child-domain setup as RegisterAssembly: local-machine zone, the caller's base
            // directory and shadow copying.
            AppDomain appDomain = AppDomain.CreateDomain( "New AppDomain", evidence, ads );

            try
            {
                SeparateAppDomainClass obj =
                                       (SeparateAppDomainClass)appDomain.CreateInstanceAndUnwrap("SnagItADMgr",
                                       "SnagItADMgr.SeparateAppDomainClass");

                obj.UnregisterAssembly(dllpath);
            }
            catch (Exception)
            {
                ;
            }

            // The child domain is unloaded whether or not the inner call threw.
            AppDomain.Unload( appDomain );

            return errRegisterFailed;
        }

        /// <summary>
        /// Unloads the cached domain for a path, matched via ToLower, and forgets it. A path with
        /// no entry does nothing, and the result is success either way.
        /// </summary>
        public static int UnloadAppDomainFor(string dllpath)
        {
            // do we have to remove an assembly loaded earlier in app domain?
            bool exists = m_AssemblyPathtoAppDomain.ContainsKey(dllpath.ToLower());
            if (exists)
            {
                // Unload runs before Remove, so if Unload throws, the entry stays in the map.
                AppDomain.Unload( m_AssemblyPathtoAppDomain[dllpath.ToLower()] );
                m_AssemblyPathtoAppDomain.Remove(dllpath.ToLower() );
            }

            return errRegisterSuccess;
        }

        public static int UnloadAllAppDomains(string dummy )
        {
            // unload every app domain created earlier for an assembly
            foreach( AppDomain appDomain in m_AssemblyPathtoAppDomain.Values )
            {
                // The dictionary is only read inside the loop; it is emptied by Clear after the
                // loop, so enumeration is not disturbed.
                AppDomain.Unload(appDomain);
            }

            m_AssemblyPathtoAppDomain.Clear();

            return errRegisterSuccess;
        }

        /// <summary>
        /// Creates the COM class registered under guid and returns its IUnknown pointer cast to
        /// int, or 0 on missing registry data or failure. guid is pasted into the key path, so it
        /// must match the key name under CLSID exactly.
        /// </summary>
        public static int LoadAssemblyIntoSeparateAppDomain(string guid)
        {
            string assemblyLocation = "";  // dll path
            string clsName = "";  // class name in assembly

            GetRegistryInfo(guid, ref assemblyLocation, ref clsName);

            // Either value missing returns 0 with no message, before any domain is created.
            if (assemblyLocation.Length == 0 || clsName.Length == 0)
            {
                return (int)IntPtr.Zero;
            }

            string dllDir    = Path.GetDirectoryName(assemblyLocation);
            string dllFile   = Path.GetFileName(assemblyLocation);
            string dllName   = Path.GetFileNameWithoutExtension(assemblyLocation);

            AppDomain appDomain = null;

            // reuse an app domain created earlier for this assembly
            bool exists = m_AssemblyPathtoAppDomain.ContainsKey(assemblyLocation.ToLower());
            if (exists)
            {
                appDomain = m_AssemblyPathtoAppDomain[assemblyLocation.ToLower()];
            }

            if (appDomain == null)
            {
                Evidence evidence = new Evidence();
                evidence.AddHost(new Zone(SecurityZone.MyComputer));

                AppDomainSetup ads = new AppDomainSetup();
                // Unlike registration, this domain's base is the dll's own folder, so dependencies
                // beside the dll are probed there.
                ads.ApplicationBase = dllDir;
                ads.ShadowCopyFiles = "true";

                appDomain = AppDomain.CreateDomain("New AppDomain", evidence, ads);
            }

            // Now we create the COM object in the
            // Application Domain of the assembly
            try
            {
                // CreateComInstanceFrom loads the dll in the target domain and creates clsName
                // there, and Unwrap yields a proxy in this domain. GetIUnknownForObject adds a COM
                // reference, which the receiver of the pointer owns.
                object obj = appDomain.CreateComInstanceFrom(assemblyLocation, clsName).Unwrap();

                IntPtr iUnknownComObj = Marshal.GetIUnknownForObject(obj);

                // Caching only after success means repeated calls for the same path reuse one
                // domain and its loaded dll.
                m_AssemblyPathtoAppDomain[assemblyLocation.ToLower()] = appDomain;

                return (int)iUnknownComObj;
            }
            catch (Exception e)
            {
                // a domain made for this call and not cached goes away with the failure
                if (!exists)
                {
                    AppDomain.Unload(appDomain);
                }

                // The user sees the error, then execution falls through to return 0.
                System.Windows.Forms.MessageBox.Show("5 - Exception " + e.Message);
            }

            return (int)IntPtr.Zero;
        }

        /////////////////////////////////////////////////////////////////////////////
        // read registry for assembly location (codebase in hkcu or hkcr) and class name
        private static void GetRegistryInfo(string guid, ref string assemblyLocation, ref string clsName)
        {
            string subKeyPath = "CLSID\\" + guid + "\\InprocServer32";
            string key0 = "HKEY_CURRENT_USER\\Software\\Classes\\" + subKeyPath;
            string key1 = "HKEY_CLASSES_ROOT\\" + subKeyPath;

            // Registry.GetValue returns null only when the key is absent, and the default "" when
            // the key exists without the value. HKCR is therefore tried only if the HKCU key is
            // missing.
            assemblyLocation = (string)Microsoft.Win32.Registry.GetValue(key0, "CodeBase", "");
            if (assemblyLocation == null)
            {
                assemblyLocation = (string)Microsoft.Win32.Registry.GetValue(key1, "CodeBase", "");
            }

            if (assemblyLocation == null)
            {
                assemblyLocation = "";
                clsName = "";
                return;
            }

            assemblyLocation = assemblyLocation.Replace("file:///", "");
            assemblyLocation = assemblyLocation.Replace("/", "\\");

            // get class name
            clsName = (string)Microsoft.Win32.Registry.GetValue(key0, "Class", "");
            // The same null-versus-"" rule applies, so CodeBase and Class may come from different
            // hives.
            if (clsName == null)
            {
                clsName = (string)Microsoft.Win32.Registry.GetValue(key1, "Class", "");
            }

            // This is null only when neither key exists; the empty string makes the caller return
            // 0.
            if (clsName == null)
            {
                clsName = "";
            }
        }
    }
}
