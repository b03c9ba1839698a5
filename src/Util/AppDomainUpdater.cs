using System;
using System.Reflection;

namespace Util
{
    /// <summary>
    /// Lets a host point an AppDomain's application base somewhere else after the domain has been
    /// created, by writing runtime-internal members through reflection.
    /// </summary>
    class AppDomainUpdater
    {
        private AppDomain  _ad;

        /// <summary>
        /// Keeps the domain only so the getter can read it.
        /// </summary>
        public AppDomainUpdater(AppDomain ad)
        {
            _ad = ad;
        }

        public String BaseDirectory
        {
            get
            {
                return _ad.BaseDirectory;
            }

            // Only AppDomain.CurrentDomain is changed, not the stored domain. The internal member
            // names must match the running framework, or a lookup returns null and the next call
            // throws NullReferenceException.
            set
            {
                // Get the native Fusion context for the AppDomain 
                IntPtr pFusionContext = (IntPtr)CallInstanceMethod(AppDomain.CurrentDomain, "GetFusionContext", new object[0]);

                // Get a key that indexes the 'application base' in the FC 
                Object appBaseKey = GetStaticProperty(typeof(AppDomainSetup), "ApplicationBaseKey");

                // Set the native value in the FC 
                CallStaticMethod(typeof(AppDomainSetup), "UpdateContextProperty", pFusionContext, appBaseKey, value);
                
                // Update the cached managed copy of the data 
                AppDomainSetup adSetup = (AppDomainSetup)ReadInstanceField(AppDomain.CurrentDomain, "_FusionStore");
                // The public property and its backing field are both written so every cached copy
                // holds the new base.
                SetInstanceProperty(adSetup, "ApplicationBase", value);
                WriteInstanceField(adSetup, "_AppBase", value);
            }
        }

        // Call an Instance method on an object 
        private static Object CallInstanceMethod(Object obj, String methodName, params Object[] args)
        {
            // Public and non-public members are searched alike. A missing name gives null, so
            // Invoke throws NullReferenceException.
            MethodInfo mi = obj.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            return mi.Invoke(obj, args);
        }

        // Call a Static (shared in VB) method on a type 
        private static Object CallStaticMethod(Type t, String methodName, params Object[] args)
        {
            // A null receiver is passed because the method is static.
            MethodInfo mi = t.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
            return mi.Invoke(null, args);
        }

        // Read a Static (shared in VB) property on a type 
        private static Object GetStaticProperty(Type t, String propName)
        {
            // A null instance is passed because the property is static.
            PropertyInfo pi = t.GetProperty(propName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
            return pi.GetValue(null, null);
        }

        // Read an Instance field on an object 
        private static Object ReadInstanceField(Object obj, String fieldName)
        {
            // Only fields declared on the object's runtime type are found.
            FieldInfo fi = obj.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            return fi.GetValue(obj);
        }

        // Write an instance field on an object 
        private static void WriteInstanceField(Object obj, String fieldName, Object newValue)
        {
            FieldInfo fi = obj.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            fi.SetValue(obj, newValue);
        }

        // Write an instance property on an object 
        private static void SetInstanceProperty(Object obj, String propName, Object newValue)
        {
            PropertyInfo pi = obj.GetType().GetProperty(propName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            pi.SetValue(obj, newValue, null);
        }
    }
}
