/*
 * Registers or unregisters a managed dll for COM inside whichever app domain holds the object.
 * Because the class derives from MarshalByRefObject, a caller in another domain works through a
 * proxy, so the loading happens in the object's own domain. Each method first points the current
 * domain's base directory at the dll's folder through AppDomainUpdater. It then loads the dll by
 * path and passes it to RegistrationServices.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Resources;
using Util;

namespace SnagItADMgr
{
    public class SeparateAppDomainClass : MarshalByRefObject
    {
        /// <summary>
        /// Return codes of RegisterAssembly; they match the constants on SnagItADMgr, which passes
        /// them through unchanged.
        /// </summary>
        public const int errRegisterSuccess = 0;
        public const int errRegisterFailed = 1;
        public const int errRegisterFailedDependency = 2;


        /////////////////////////////////////////////////////////////////////////////
        public SeparateAppDomainClass()
        {
        }

        /////////////////////////////////////////////////////////////////////////////
        public int RegisterAssembly(string dllpath)
        {
            // be sure that the app domain has the right dll path for resolving assemblies
            AppDomainUpdater updater = new AppDomainUpdater(System.AppDomain.CurrentDomain);
            // This changes the base directory of the whole current domain, not just this call, so
            // later loads here also probe the dll's folder for its dependencies.
            updater.BaseDirectory = Path.GetDirectoryName(dllpath);

            try
            {
                Assembly asm = System.Reflection.Assembly.LoadFile(dllpath);

                RegistrationServices r = new RegistrationServices();
                // SetCodeBase writes the dll's file URL as the CodeBase registry value, which
                // GetRegistryInfo in SnagItADMgr later reads back.
                r.RegisterAssembly(asm, AssemblyRegistrationFlags.SetCodeBase);
            }
            catch (Exception e)
            {
                int result = errRegisterFailed;
                string errMsg = Path.GetFileNameWithoutExtension(dllpath);
                errMsg += " Output Install Failed";
                string msg = "";

                // A FileNotFoundException, such as a missing dependency, becomes code 2 with no
                // message box. Any other failure shows a box titled like "Foo Output Install
                // Failed" for C:\x\Foo.dll and returns 1.
                if (e is System.IO.FileNotFoundException)
                {
                    result = errRegisterFailedDependency;
                }
                else
                {
                    msg = "Exception : " + e.Message;
                    System.Windows.Forms.MessageBox.Show(msg, errMsg);
                }

                return result;
            }

            return errRegisterSuccess;
        }

        /////////////////////////////////////////////////////////////////////////////
        public bool UnregisterAssembly(string dllpath)
        {
            // be sure that the app domain has the right dll path for resolving assemblies
            AppDomainUpdater updater = new AppDomainUpdater(System.AppDomain.CurrentDomain);
            // Same base-directory switch as registration, so the dll's dependencies resolve while
            // its types are inspected.
            updater.BaseDirectory = Path.GetDirectoryName(dllpath);

            try
            {
                Assembly asm = System.Reflection.Assembly.LoadFile(dllpath);

                RegistrationServices r = new RegistrationServices();
                r.UnregisterAssembly(asm);
            }
            catch (Exception)
            {
                // Every failure, a missing file included, becomes false without any message.
                return false;
            }

            return true;
        }
    }
}
