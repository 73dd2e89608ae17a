/*
 * Ties native USI handles to .NET object lifetimes and reads an XML parameter string. AutoInit
 * pairs library setup in its constructor with cleanup in Dispose. USIString and USIPtr each hold
 * one handle, which they free when set replaces it and again at finalization. EasyParamHandler
 * parses once and turns any failure into a default result.
 */
using System;
using System.Xml.Linq;

namespace TELRAVIK.USI
{
    class AutoInit : IDisposable
    {
        /// <summary>
        /// Cleanup runs only when Dispose is called, because the finalizer is empty.
        /// </summary>
        public AutoInit()
        {
            Api.usiInit();
        }
          
        ~AutoInit()
        {
            
        }       

        public virtual void Dispose()
        {
            Api.usiCleanup();
        }
    }  

    class USIString
    {
        IntPtr str;
        public USIString(IntPtr ptr)
        {
            str = ptr;
        }

        public USIString(string s)
        {
            tUsiStatus s2 = tUsiStatus.eUSI_SUCCESS;
            this.str = Api.usiStringCreateW(s, ref s2);
        
            if (s2 != tUsiStatus.eUSI_SUCCESS)
            {
                throw new ApplicationException("usiStringCreateW failed.");
            }           
        }

        /// <summary>
        /// The status written by StringCStrW is not checked, so a failed conversion is not reported
        /// here.
        /// </summary>
        public string getString()
        {
            tUsiStatus s = tUsiStatus.eUSI_SUCCESS;
            return Tdm.StringCStrW(this.str, ref s);
        }

        public IntPtr ptr()
        {
            return this.str;
        }

        /// <summary>
        /// Frees the held string before taking the new pointer; if the free fails, it throws and
        /// the old pointer stays in place.
        /// </summary>
        public void set(IntPtr usiString)
        {            
            tUsiStatus s = tUsiStatus.eUSI_SUCCESS;
            Api.usiStringFree(this.str, ref s);
            if (s != tUsiStatus.eUSI_SUCCESS)
            {
                throw new ApplicationException("usiStringFree failed.");
            }

            this.str = usiString;            
        }
        
        /// <summary>
        /// Frees the held pointer on collection, so a pointer handed out by ptr() must not be used
        /// after this object is gone.
        /// </summary>
        ~USIString()
        {
            tUsiStatus s = tUsiStatus.eUSI_SUCCESS;
            Api.usiStringFree(this.str, ref s);
        }
    }

    class USIPtr : IDisposable
    {
        IntPtr inst;
        bool disposed;

        public USIPtr(IntPtr ptr)
        {
            this.inst = ptr;
            this.disposed = false;
        }

        public IntPtr ptr()
        {
            return this.inst;
        }

        /// <summary>
        /// Releases the current instance before adopting the new one.
        /// </summary>
        public void set(IntPtr ptr)
        {
            Api.usiRelease(this.inst);

            this.inst = ptr;
        }

        /// <summary>
        /// The disposed flag keeps Dispose and the finalizer from releasing the instance twice.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed == false)
            {
                Api.usiRelease(this.inst);
                this.disposed = true;
            }                        
        }

        ~USIPtr()
        {
            if (this.disposed == false)
            {
                Api.usiRelease(this.inst);
                this.disposed = true;
            }           
        }
    }

    class EasyParamHandler
    {
        XDocument xml;
        const string xmlnamespace = "{http://www.ni.com/USI/EasyPluginParameterization/1_0}";

        public EasyParamHandler(string s)
        {
            try
            {
                xml = System.Xml.Linq.XDocument.Parse(s);
            }
            catch
            {
                // An unparsable string gives a document with no root, so later queries throw on
                // Root and return their fallback values.
                xml = new XDocument();
            }
        }

        public string getLastExportTime()
        {
            try
            {
                return xml.Root.Element(xmlnamespace + "lastexporttime").Value;
            }
            catch
            {
                return String.Empty;                      
            }                 
        }

        public bool isDocumentPlugin()
        {
            try
            {
                // A template parameter with no type or name child throws, and the catch then
                // returns false even if a later element would match.
                foreach (XElement xe in xml.Root.Element(xmlnamespace + "templateparameters").Descendants(xmlnamespace + "templateparameter"))
                {
                    if (xe.Element(xmlnamespace + "type").Value.Equals("%69"))
                    {
                        if (xe.Element(xmlnamespace + "name").Value.Equals("filename"))
                            return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
