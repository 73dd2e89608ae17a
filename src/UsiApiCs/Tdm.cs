/*
 * Wraps a native USI library behind integer keys. Each native handle the class keeps (the
 * environment, opened stores and element instances) goes into one dictionary under an increasing
 * int key, and the public element methods take and return those keys instead of pointers. The
 * environment is created on first need and cached. Open connects a file or parameter string to a
 * store and returns the key of its tdm_root element; from there ElementGetRelations and the
 * property and channel readers walk the tree, turning native containers into boxed .NET scalars,
 * arrays, DateTime or TimeSpan values. A second group of methods queries and edits the
 * configuration store to list, register, remove and reconfigure data stores and data plugins,
 * committing each change. Only one store can be open at a time, and after Close the old keys are
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELRAVIK.USI
{
    public class Tdm : IDisposable
    {
        #region constructor
        /// <summary>
        /// Calls usiInit once per instance; the matching usiCleanup runs only from Dispose(true).
        /// nextKey_ starts at 0 and GetKey_ increments before use, so the first key handed out is 1
        /// and 0 can mean "no handle" for environment_ and for store keys.
        /// </summary>
        public Tdm(UInt32 clientId)
        {
            TELRAVIK.USI.Api.usiInit();
            alreadyOpen_ = false;
            nextKey_ = 0;
            keys_ = new Dictionary<int, IntPtr>();
            clientId_ = clientId;
            environment_ = 0;
        }

        /// <summary>
        /// Runs only if Dispose was never called. It passes false, so neither Close nor usiCleanup
        /// runs on the finalizer thread; only the disposed flag is set.
        /// </summary>
        ~Tdm()
        {
            Dispose(false);
        }
        #endregion

        #region public member functions
        #region Dispose stuff
        /// <summary>
        /// Closes any open store and cleans up the library, then suppresses finalization because
        /// nothing is left for the finalizer to do.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern. 
        protected void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless: a second call returns before Close or
            // usiCleanup can run again.
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                // Close comes before usiCleanup so every keyed handle is released while the
                // library is still initialized.
                Close();
                USI.Api.usiCleanup();
            }
            disposed = true;
        }
        #endregion

        /// <summary>
        /// Acts only after a successful Open. It releases the handle behind every key in keys_,
        /// empties the map, clears the cached environment key and allows a new Open. Key numbering
        /// is not reset, so keys issued before Close are never reissued and GetInstance_ rejects
        /// them. Handles registered by configuration methods without any Open stay in keys_ until
        /// an Open and a Close follow.
        /// </summary>
        public void Close()
        {
            if (alreadyOpen_ == true)
            {
                // Going through the map also releases the environment, because GetEnvironment_
                // registers it with GetKey_ like any element.
                foreach (var key in keys_)
                {
                    TELRAVIK.USI.Api.usiRelease(key.Value);
                }
                keys_.Clear();
                // The cached key must be cleared because its handle was just released; the next
                // GetEnvironment_ creates and registers a new environment.
                environment_ = 0;
                alreadyOpen_ = false;
            }
        }

        #region datastore management
        /// <summary>
        /// Builds a DataStore from a configuration instance by reading three scalar strings: name,
        /// parameter and storetype.name. A zero handle yields an empty DataStore. A missing
        /// property leaves its field at the default, because each value is copied only when the
        /// returned string handle is non-null. stat goes to every native call, but the method
        /// branches only on pointers, so the caller sees whatever status the last lookup left.
        /// </summary>
        public DataStore DataStoreFillInformation(IntPtr store, ref tUsiStatus stat)
        {
            DataStore info = new DataStore();

            if (System.IntPtr.Zero != store)
            {
                USIString nameString = new USIString("name");
                USIString name = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(store, nameString.ptr(), ref stat));
                if (System.IntPtr.Zero != name.ptr())
                {
                    info.name = name.getString();
                }

                USIString parameterString = new USIString("parameter");
                USIString parameter = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(store, parameterString.ptr(), ref stat));
                if (System.IntPtr.Zero != parameter.ptr())
                {
                    info.parameter = parameter.getString();
                }

                USIString plugintypeString = new USIString("storetype.name");
                USIString plugintype = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(store, plugintypeString.ptr(), ref stat));
                if (System.IntPtr.Zero != plugintype.ptr())
                {
                    info.storetype = plugintype.getString();
                }
            }

            return info;
        }
        /// <summary>
        /// Reads a plugin instance the same way, one named scalar per field; absent values keep the
        /// DataPlugin defaults. A support flag becomes true only for the exact string "1"; any
        /// other value that is present sets it false. The "type" string maps to the language enum,
        /// and an unrecognised value throws ArgumentOutOfRangeException. The two extension lists
        /// are created whenever the handle is non-zero, even if no filters exist.
        /// </summary>
        public DataPlugin DataPluginFillInformation(IntPtr plugin, ref tUsiStatus stat)
        {
            DataPlugin info = new DataPlugin();

            if (System.IntPtr.Zero != plugin)
            {
                USIString nameString = new USIString("name");
                USIString name = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, nameString.ptr(), ref stat));
                if (System.IntPtr.Zero != name.ptr())
                {
                    info.name = name.getString();
                }

                USIString descriptionString = new USIString("description");
                USIString description = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, descriptionString.ptr(), ref stat));
                if (System.IntPtr.Zero != description.ptr())
                {
                    info.description = description.getString();
                }

                USIString versionString = new USIString("version");
                USIString version = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, versionString.ptr(), ref stat));
                if (System.IntPtr.Zero != version.ptr())
                {
                    info.version = version.getString();
                }

                USIString importsupportString = new USIString("importsupported");
                USIString importsupport = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, importsupportString.ptr(), ref stat));
                if (System.IntPtr.Zero != importsupport.ptr())
                {
                    if (importsupport.getString().Equals("1"))
                        info.readsupport = true;
                    else
                        info.readsupport = false;
                }

                USIString querysupportString = new USIString("querysupported");
                USIString querysupport = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, querysupportString.ptr(), ref stat));
                if (System.IntPtr.Zero != querysupport.ptr())
                {
                    if (querysupport.getString().Equals("1"))
                        info.querysupport = true;
                    else
                        info.querysupport = false;
                }

                USIString modelString = new USIString("model");
                USIString model = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, modelString.ptr(), ref stat));
                if (System.IntPtr.Zero != model.ptr())
                {
                    info.model = model.getString();
                }

                USIString languageString = new USIString("type");
                USIString language = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, languageString.ptr(), ref stat));
                if (System.IntPtr.Zero != language.ptr())
                {
                    // The match is exact and case-sensitive, so a differently cased name such as
                    // "python" reaches the default branch and throws.
                    switch (language.getString())
                    {
                        case "C++":
                            info.language = DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_CPP;
                            break;
                        case "VBS":
                            info.language = DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_VBS;
                            break;
                        case "LabVIEW":
                            info.language = DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_LABVIEW;
                            break;
                        case "VBCrypt":
                            info.language = DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_VBCRYPT;
                            break;
                        case "Python":
                            info.language = DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_PYTHON;
                            break;
                        case "PythonCrypt":
                            info.language = DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_PYTHONCRYPT;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("Unknown DataPlugin language");
                    }
                }

                // Only VBS and VBCrypt plugins have their easypluginparam string read;
                // EasyParamHandler supplies the last export time and the document-plugin flag from
                // it. An empty export time leaves lastexporttime untouched; a non-numeric one
                // makes long.Parse throw FormatException.
                string lastExportTimeString = "0";
                if (info.language == DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_VBS || info.language == DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_VBCRYPT)
                {
                    USIString easypluginparamString = new USIString("easypluginparam");
                    USIString easypluginparam = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, easypluginparamString.ptr(), ref stat));
                    EasyParamHandler paramHandler = new EasyParamHandler(easypluginparam.getString());
                    lastExportTimeString = paramHandler.getLastExportTime();
                    if (!String.IsNullOrEmpty(lastExportTimeString))
                    { info.lastexporttime = long.Parse(lastExportTimeString); }
                    info.isDocumentPlugin = paramHandler.isDocumentPlugin();
                }

                USIString writesupportString = new USIString("exportsupported");
                USIString writesupport = new USIString(TELRAVIK.USI.Api.usiNodeGetScalarString(plugin, writesupportString.ptr(), ref stat));
                if (System.IntPtr.Zero != writesupport.ptr())
                {
                    if (writesupport.getString().Equals("1"))
                        info.writesupport = true;
                    else
                        info.writesupport = false;
                }

                // Predefined filters are the ones with userdefined='0'. The query returns a string
                // container of their extension values, which is read by index into the list in
                // container order.
                info.predefinedextensions = new List<String>();
                USIString fileextensionString = new USIString("filefilters(userdefined='0').extension");
                using (USIPtr extension = new USIPtr(TELRAVIK.USI.Api.usiNodeGetValue(plugin, fileextensionString.ptr(), ref stat)))
                {
                    if (System.IntPtr.Zero != extension.ptr())
                    {
                        UInt32 numberOfFilters = TELRAVIK.USI.Api.usiContainerSize(extension.ptr(), ref stat);
                        for (UInt32 i = 0; i < numberOfFilters; i++)
                        {
                            IntPtr value = TELRAVIK.USI.Api.usiContainerGetStringByIndex(extension.ptr(), i, ref stat);
                            info.predefinedextensions.Add(StringCStrW(value, ref stat));
                        }
                    }
                }

                // Same read for userdefined='1'. These are the filters that
                // changeExtensionsDataPlugin deletes and recreates.
                info.userdefinedextensions = new List<String>();
                USIString userdefinedfileextensionString = new USIString("filefilters(userdefined='1').extension");
                using (USIPtr extension = new USIPtr(TELRAVIK.USI.Api.usiNodeGetValue(plugin, userdefinedfileextensionString.ptr(), ref stat)))
                {
                    if (System.IntPtr.Zero != extension.ptr())
                    {
                        UInt32 numberOfFilters = TELRAVIK.USI.Api.usiContainerSize(extension.ptr(), ref stat);
                        for (UInt32 i = 0; i < numberOfFilters; i++)
                        {
                            IntPtr value = TELRAVIK.USI.Api.usiContainerGetStringByIndex(extension.ptr(), i, ref stat);
                            info.userdefinedextensions.Add(StringCStrW(value, ref stat));
                        }
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Looks up a store definition by name in the configuration store and returns the first
        /// instance of the resulting list, or IntPtr.Zero when the query returns no list. The name
        /// is embedded between single quotes in the query string.
        /// </summary>
        public IntPtr GetDataStoreInstance(string name)
        {
            IntPtr instance = System.IntPtr.Zero;
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            using (USIPtr config = new USIPtr(getConfigStore()))
            {
                USIString seek = new USIString("/##store_definition(name='" + name + "')");
                using (USIPtr instList = new USIPtr(TELRAVIK.USI.Api.usiNodeGetInstList(config.ptr(), seek.ptr(), ref stat)))
                {
                    if (System.IntPtr.Zero != instList.ptr())
                        instance = TELRAVIK.USI.Api.usiInstListGetAt(instList.ptr(), 0, ref stat);
                }
            }

            return instance;
        }

        /// <summary>
        /// Same lookup over the registered store types, that is the data plugins, matched by plugin
        /// name.
        /// </summary>
        public IntPtr getDataPluginInstance(string name)
        {
            IntPtr instance = System.IntPtr.Zero;
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            using (USIPtr config = new USIPtr(getConfigStore()))
            {
                USIString seek = new USIString("/##data_store_manager.storetypes(name='" + name + "')");
                using (USIPtr instList = new USIPtr(TELRAVIK.USI.Api.usiNodeGetInstList(config.ptr(), seek.ptr(), ref stat)))
                {
                    if (System.IntPtr.Zero != instList.ptr())
                        instance = TELRAVIK.USI.Api.usiInstListGetAt(instList.ptr(), 0, ref stat);
                }
            }

            return instance;
        }

        /// <summary>
        /// Registers a new store under the plugin named by storetype. If a definition with this
        /// name already exists it throws ArgumentException. Otherwise it adds a child to the
        /// plugin's storedefinitions container, sets the child's name and parameter, and commits
        /// the configuration store. The result is read back by name, so fields such as
        /// storetype.name come from the store rather than from the arguments.
        /// </summary>
        public DataStore registerDataStore(string name, string parameter, string storetype)
        {
            USIPtr dataPlugin = new USIPtr(getDataPluginInstance(storetype));
            GetDataStoreSingle(name);
            if (GetDataStoreInstance(name) == System.IntPtr.Zero)
            {
                using (USIPtr config = new USIPtr(getConfigStore()))
                {
                    TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
                    USIString definitionContainerNameString = new USIString("storedefinitions");
                    using (USIPtr definition = new USIPtr(TELRAVIK.USI.Api.usiInstanceCreateChild(dataPlugin.ptr(), definitionContainerNameString.ptr(), ref stat)))
                    {
                        USIString nameNameString = new USIString("name");
                        USIString nameValueString = new USIString(name);
                        USIString parameterNameString = new USIString("parameter");
                        USIString parameterValueString = new USIString(parameter);
                        TELRAVIK.USI.Api.usiNodeSetScalarString(definition.ptr(), nameNameString.ptr(), nameValueString.ptr(), ref stat);
                        TELRAVIK.USI.Api.usiNodeSetScalarString(definition.ptr(), parameterNameString.ptr(), parameterValueString.ptr(), ref stat);
                    }
                    // Commits the transaction holding the child creation and the two property
                    // writes above.
                    TELRAVIK.USI.Api.usiStoreCommitTransaction(config.ptr(), ref stat);
                }
            }
            else
                throw new ArgumentException("DataStore already exists.");

            DataStore newStore = GetDataStoreSingle(name);
            return newStore;
        }

        /// <summary>
        /// Throws ArgumentException when no definition has this name; otherwise deletes the
        /// instance and commits the configuration store.
        /// </summary>
        public void unregisterDataStore(string name)
        {
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            using (USIPtr workingDataStore = new USIPtr(GetDataStoreInstance(name)))
            using (USIPtr config = new USIPtr(getConfigStore()))
            {
                // The check runs inside the using block, so both wrappers are still disposed when
                // it throws.
                if (System.IntPtr.Zero == workingDataStore.ptr())
                    throw new ArgumentException("DataStore does not exist");

                TELRAVIK.USI.Api.usiInstanceDeleteInstance(workingDataStore.ptr(), ref stat);
                TELRAVIK.USI.Api.usiStoreCommitTransaction(config.ptr(), ref stat);
            }
        }

        /// <summary>
        /// Replaces all user-defined file filters of a plugin with one filter per given extension.
        /// Before changing anything it throws ApplicationException if any requested extension is
        /// already a predefined one. Existing user-defined filters are deleted and committed, the
        /// new ones are created and committed, and the plugin is read again for the result. An
        /// empty extensions array therefore only removes the user-defined filters.
        /// </summary>
        public DataPlugin changeExtensionsDataPlugin(string name, string[] extensions)
        {
            DataPlugin workingDataPlugin = GetDataPluginSingle(name);
            // Only predefined extensions are rejected. An extension that is already user-defined
            // is accepted, because those filters are removed and recreated below.
            foreach (String extension in extensions)
            {
                if (workingDataPlugin.predefinedextensions.Contains(extension))
                {
                    throw new System.ApplicationException("Extensions are already registered for the DataPlugin.");
                }
            }
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            using (USIPtr workingDataPluginInstance = new USIPtr(getDataPluginInstance(name)))
            {
                USIString filterContainerNameString = new USIString("filefilters");
                USIString filterContainerAccessString = new USIString("filefilters(userdefined='1')");
                using (USIPtr filterContainerInstance = new USIPtr(Api.usiNodeGetValue(workingDataPluginInstance.ptr(), filterContainerAccessString.ptr(), ref stat)))
                using (USIPtr filterContainerInstList = new USIPtr(Api.usiContainerGetInstList(filterContainerInstance.ptr(), ref stat)))
                using (USIPtr config = new USIPtr(getConfigStore()))
                {
                    // The loop indexes 0 to filterCount-1 of the instance list obtained before the
                    // loop starts, deleting each of those filters from the plugin.
                    UInt32 filterCount = TELRAVIK.USI.Api.usiContainerSize(filterContainerInstance.ptr(), ref stat);
                    for (UInt32 i = 0; i < filterCount; i++)
                    {
                        using (USIPtr filterInstance = new USIPtr(TELRAVIK.USI.Api.usiInstListGetAt(filterContainerInstList.ptr(), i, ref stat)))
                        {
                            TELRAVIK.USI.Api.usiInstanceDeleteChild(workingDataPluginInstance.ptr(), filterContainerNameString.ptr(), filterInstance.ptr(), ref stat);
                        }
                    }
                    // This first commit saves the removals before any new filter is created; the
                    // commit after the loop saves the additions.
                    TELRAVIK.USI.Api.usiStoreCommitTransaction(config.ptr(), ref stat);
                    for (int i = 0; i < extensions.Length; i++)
                    {
                        // Every new filter's description lists the plugin's extensions as read at
                        // the start of this call, predefined first and then user-defined,
                        // separated by commas. For a plugin named X with predefined [a, b] and
                        // user-defined [c], each new filter gets "X files (*.a,*.b,*.c)". The
                        // conditional separator avoids a leading comma when no predefined
                        // extensions exist: with none and user-defined [c] the result is "X files
                        // (*.c)".
                        String fileDescription = workingDataPlugin.name + " files (";
                        if (workingDataPlugin.predefinedextensions.Count != 0)
                        {
                            fileDescription += "*." + workingDataPlugin.predefinedextensions[0];
                            for (int j = 1; j < workingDataPlugin.predefinedextensions.Count; j++)
                            {
                                fileDescription += ",*." + workingDataPlugin.predefinedextensions[j];
                            }
                        }
                        if (workingDataPlugin.userdefinedextensions.Count != 0)
                        {
                            fileDescription += (workingDataPlugin.predefinedextensions.Count != 0 ? ",*." : "*.") + workingDataPlugin.userdefinedextensions[0];
                            for (int j = 1; j < workingDataPlugin.userdefinedextensions.Count; j++)
                            {
                                fileDescription += ",*." + workingDataPlugin.userdefinedextensions[j];
                            }
                        }
                        fileDescription += ")";
                        using (USIPtr extension = new USIPtr(TELRAVIK.USI.Api.usiInstanceCreateChild(workingDataPluginInstance.ptr(), filterContainerNameString.ptr(), ref stat)))
                        {
                            USIString extensionNameString = new USIString("extension");
                            USIString extensionValueString = new USIString(extensions[i]);
                            USIString descriptionNameString = new USIString("description");
                            USIString descriptionValueString = new USIString(fileDescription);
                            USIString userdefinedNameString = new USIString("userdefined");
                            TELRAVIK.USI.Api.usiNodeSetScalarString(extension.ptr(), extensionNameString.ptr(), extensionValueString.ptr(), ref stat);
                            TELRAVIK.USI.Api.usiNodeSetScalarString(extension.ptr(), descriptionNameString.ptr(), descriptionValueString.ptr(), ref stat);
                            // Sets userdefined to 1, the value that the removal step and
                            // DataPluginFillInformation select on.
                            TELRAVIK.USI.Api.usiNodeSetScalarInt32(extension.ptr(), userdefinedNameString.ptr(), 1, ref stat);
                        }
                    }
                    TELRAVIK.USI.Api.usiStoreCommitTransaction(config.ptr(), ref stat);
                }
            }
            // Reading again gives the caller the extension lists as stored after both commits.
            return GetDataPluginSingle(name);
        }

        /// <summary>
        /// Returns every store definition, or only those whose storetype.name equals storetype;
        /// null and empty both mean no filter. The array is sized from the instance list and filled
        /// by DataStoreFillInformation. When the query yields no list, the result is a zero-length
        /// array, not null.
        /// </summary>
        public DataStore[] GetDataStores(string storetype)
        {
            DataStore[] infos = new DataStore[0];
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            using (USIPtr config = new USIPtr(getConfigStore()))
            {
                String predicate;
                if (String.IsNullOrEmpty(storetype))
                {
                    predicate = "/##store_definition()";
                }
                else
                {
                    predicate = "/##store_definition(storetype.name='" + storetype + "')";
                }
                USIString seek = new USIString(predicate);
                using (USIPtr instList = new USIPtr(TELRAVIK.USI.Api.usiNodeGetInstList(config.ptr(), seek.ptr(), ref stat)))
                {
                    if (System.IntPtr.Zero != instList.ptr())
                    {
                        UInt32 numberOfDataStores = TELRAVIK.USI.Api.usiInstListSize(instList.ptr(), ref stat);
                        // Array.Resize on a zero-length array allocates exactly the needed size;
                        // the cast assumes the count fits in an int.
                        System.Array.Resize(ref infos, (int)numberOfDataStores);
                        //reads all registered DataStores into infos
                        for (UInt32 i = 0; i < numberOfDataStores; i++)
                        {
                            using (USIPtr inst = new USIPtr(TELRAVIK.USI.Api.usiInstListGetAt(instList.ptr(), i, ref stat)))
                                infos[i] = DataStoreFillInformation(inst.ptr(), ref stat);
                        }
                    }
                }
            }
            return infos;
        }

        /// <summary>
        /// Builds one query over non-system plugins, appending each condition as a space-separated
        /// term inside the same parentheses. Example: with tdmonly and readingsupportedonly true,
        /// writingsupportedonly false and extension "abc", the query is
        /// /##data_store_manager.storetypes(system=0 model='TDM_1_0' importsupported='1'
        /// filefilters.extension='abc'). An empty extensionfilter just closes the parenthesis.
        /// </summary>
        public DataPlugin[] GetDataPlugins(bool tdmonly, bool writingsupportedonly, bool readingsupportedonly, string extensionfilter)
        {
            DataPlugin[] infos = new DataPlugin[0];
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            using (USIPtr config = new USIPtr(getConfigStore()))
            {
                String predicate = "/##data_store_manager.storetypes(system=0";
                if (tdmonly == true)
                    predicate += " model='TDM_1_0'";
                if (writingsupportedonly == true)
                    predicate += " exportsupported='1'";
                if (readingsupportedonly == true)
                    predicate += " importsupported='1'";
                // Both branches add the closing parenthesis, so every optional term ends up inside
                // the one predicate.
                if (String.IsNullOrEmpty(extensionfilter))
                    predicate += ")";
                else
                    predicate += " filefilters.extension='" + extensionfilter + "')";
                USIString seek = new USIString(predicate);
                using (USIPtr instList = new USIPtr(TELRAVIK.USI.Api.usiNodeGetInstList(config.ptr(), seek.ptr(), ref stat)))
                {
                    if (System.IntPtr.Zero != instList.ptr())
                    {
                        UInt32 numberOfplugins = TELRAVIK.USI.Api.usiInstListSize(instList.ptr(), ref stat);
                        System.Array.Resize(ref infos, (int)numberOfplugins);
                        //reads all installed DataPlugins into infos
                        for (UInt32 i = 0; i < numberOfplugins; i++)
                        {
                            using (USIPtr inst = new USIPtr(TELRAVIK.USI.Api.usiInstListGetAt(instList.ptr(), i, ref stat)))
                                infos[i] = DataPluginFillInformation(inst.ptr(), ref stat);
                        }
                    }
                }
            }
            return infos;
        }

        /// <summary>
        /// A name with no definition yields an empty DataStore instead of an exception, so callers
        /// detect a missing store from its fields.
        /// </summary>
        public DataStore GetDataStoreSingle(string storeName)
        {
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            using (USIPtr dataStore = new USIPtr(GetDataStoreInstance(storeName)))
            {
                DataStore info = DataStoreFillInformation(dataStore.ptr(), ref stat);
                return info;
            }
        }

        /// <summary>
        /// An unknown name yields a DataPlugin with default fields, and its extension lists stay
        /// unset because they are created only for a non-zero handle.
        /// </summary>
        public DataPlugin GetDataPluginSingle(string pluginName)
        {
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            using (USIPtr dataPlugin = new USIPtr(getDataPluginInstance(pluginName)))
            {
                DataPlugin info = DataPluginFillInformation(dataPlugin.ptr(), ref stat);
                return info;
            }
        }

        /// <summary>
        /// Does nothing when no plugin has this name; otherwise deletes its instance and commits.
        /// </summary>
        public void DeleteDataPlugin(string pluginName)
        {
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            using (USIPtr dataPlugin = new USIPtr(getDataPluginInstance(pluginName)))
            using (USIPtr config = new USIPtr(getConfigStore()))
            {
                if (System.IntPtr.Zero != dataPlugin.ptr())
                {
                    TELRAVIK.USI.Api.usiInstanceDeleteInstance(dataPlugin.ptr(), ref stat);
                    TELRAVIK.USI.Api.usiStoreCommitTransaction(config.ptr(), ref stat);
                }
            }
        }

        /// <summary>
        /// Finds the TDM plugins that can import files with the extension of filename.
        /// Path.GetExtension returns the extension with its dot, so "data.abc" gives ".abc", which
        /// is stripped to "abc". A file without an extension returns an empty array, which Open
        /// reports as no registered plugin. Unlike the configuration methods, it connects and
        /// releases the configuration store itself and throws if that connection fails.
        /// </summary>
        private string[] GetPluginTypes_(string filename)
        {
            String[] plugintypes = new String[0];
            //get file extension
            String ext = System.IO.Path.GetExtension(filename);
            //remove leading '.'
            if (ext.Length > 0 && ext[0] == '.')
                ext = ext.Substring(1);
            if (ext.Length == 0)
                return plugintypes;

            int environment = GetEnvironment_();

            IntPtr environmentInstance = GetInstance_(environment);

            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            IntPtr storeName = TELRAVIK.USI.Api.usiStringCreateW("ni.usi.config.datastore", ref stat);
            IntPtr store = TELRAVIK.USI.Api.usiEnvironmentConnectStoreName(environmentInstance, storeName, System.IntPtr.Zero, ref stat);
            TELRAVIK.USI.Api.usiStringFree(storeName, ref stat);
            // Either a failed status or a zero handle throws before the query runs; the name
            // string has already been freed at this point.
            if (TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS != stat || System.IntPtr.Zero == store)
                throw new System.ApplicationException("Usi: Unable to open config!");

            // The query selects the name attribute directly, so the result is a string container
            // of plugin names rather than an instance list.
            IntPtr queryString = TELRAVIK.USI.Api.usiStringCreateW("/##data_store_manager.storetypes(system=0 model='TDM_1_0' importsupported=1 filefilters.extension@='" + ext + "').name", ref stat);
            IntPtr plugins = TELRAVIK.USI.Api.usiNodeGetValue(store, queryString, ref stat);
            TELRAVIK.USI.Api.usiStringFree(queryString, ref stat);

            if (System.IntPtr.Zero != plugins)
            {
                UInt32 size = TELRAVIK.USI.Api.usiContainerSize(plugins, ref stat);
                if (size > 0)
                {
                    System.Array.Resize(ref plugintypes, (int)size);
                    for (UInt32 loop = 0; loop < size; loop++)
                    {
                        IntPtr plugin = TELRAVIK.USI.Api.usiContainerGetStringByIndex(plugins, loop, ref stat);
                        plugintypes[loop] = StringCStrW(plugin, ref stat);
                    }
                }
                // Both native handles obtained here are released before returning, after the names
                // have been copied into .NET strings.
                Api.usiRelease(plugins);
            }

            TELRAVIK.USI.Api.usiRelease(store);
            return plugintypes;
        }

        /// <summary>
        /// Exports the named plugins to target through the environment's plugin manager. A
        /// container is set to string type and sized to the number of names, then filled by index;
        /// each temporary USI string is freed after it is stored. All handles are released before
        /// the status is examined, so cleanup runs before any exception is thrown. The status
        /// checked is whatever the final call left in stat.
        /// </summary>
        public void ExportDataPlugins(string target, string[] pluginNames, uint encryptScripts, uint adjustExportDate)
        {
            int environment = GetEnvironment_();

            IntPtr environmentInstance = GetInstance_(environment);

            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            IntPtr names = TELRAVIK.USI.Api.usiCreateContainer(ref stat);
            TELRAVIK.USI.Api.usiContainerChangeType(names, tUsiType.eStringUsi, ref stat);
            TELRAVIK.USI.Api.usiContainerResize(names, (UInt32)pluginNames.Length, ref stat);
            for (int i = 0; i < pluginNames.Length; i++)
            {
                IntPtr nameString = TELRAVIK.USI.Api.usiStringCreateW(pluginNames[i], ref stat);
                TELRAVIK.USI.Api.usiContainerSetStringByIndex(names, (UInt32)i, nameString, ref stat);
                TELRAVIK.USI.Api.usiStringFree(nameString, ref stat);
            }
            IntPtr targetPath = TELRAVIK.USI.Api.usiStringCreateW(target, ref stat);

            IntPtr pluginMgr = Api.usiEnvironmentGetDataPluginMgr(environmentInstance, ref stat);
            Api.usiDataPluginMgrExportDataPlugins(pluginMgr, targetPath, names, encryptScripts, adjustExportDate, ref stat);

            Api.usiRelease(names);
            Api.usiRelease(pluginMgr);
            TELRAVIK.USI.Api.usiStringFree(targetPath, ref stat);
            if (stat != TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS)
            {
                throw new System.ApplicationException("Usi: Unable to export DataPlugins!");
            }
        }
        #endregion

        #region open/save file
        /// <summary>
        /// Opens a file by trying each plugin that claims its extension, in the order
        /// GetPluginTypes_ returns them, and keeps the first one that yields a non-zero store key.
        /// A failed attempt returns 0 rather than throwing, so later plugins still get their
        /// chance. On success it resolves /##tdm_root and returns that element's key. alreadyOpen_
        /// is set only after that resolution succeeds, and the check at the start permits one open
        /// store per instance until Close.
        /// </summary>
        public int Open(string filename, TELRAVIK.USI.tUsiOpenMode openmode)
        {
            if (alreadyOpen_ == true)
            {
                throw new System.ApplicationException("Usi: Already opened!");
            }

            int environment = GetEnvironment_();

            //get assigned plugins
            String[] plugins = GetPluginTypes_(filename);
            // Checked before any connection attempt, so no store is connected when nothing can
            // read the extension.
            if (plugins.Length == 0)
            {
                throw new System.ApplicationException("Usi: No plugin registered for file extension!");
            }

            int store = 0;
            //loop over plugins and open the store
            for (int i = 0; i < plugins.Length; i++)
            {
                store = EnvironmentConnectFileNT_(environment, filename, plugins[i], openmode, "");
                //allow successfully opened store to be empty
                if (store != 0)
                    break;
            }

            //no success -> error!
            if (store == 0)
            {
                throw new System.ApplicationException("Usi: Unable to open store!");
            }

            int instance = ElementGetRelation_(store, "/##tdm_root");
            alreadyOpen_ = true;

            return instance;
        }

        /// <summary>
        /// Same as the previous overload, but the plugin is named explicitly, so no extension
        /// lookup happens.
        /// </summary>
        public int Open(string filename, string storeType, TELRAVIK.USI.tUsiOpenMode openmode)
        {
            if (alreadyOpen_ == true)
            {
                throw new System.ApplicationException("Already opened!");
            }

            int environment = GetEnvironment_();

            int store = EnvironmentConnectFileNT_(environment, filename, storeType, openmode, "");
            if (store == 0)
            {
                throw new System.ApplicationException("Usi: Unable to open store!");
            }

            int instance = ElementGetRelation_(store, "/##tdm_root");
            alreadyOpen_ = true;

            return instance;
        }

        /// <summary>
        /// Builds a filename parameter string and forwards it to OpenParameter, which performs the
        /// already-open check. &amp; is escaped before &lt;, so the &amp;lt; produced by the second
        /// replacement is not escaped again. Example: "a&amp;b&lt;c" opened read-only gives
        /// &lt;filename readonly="yes"&gt;a&amp;amp;b&amp;lt;c&lt;/filename&gt;, followed by
        /// additionalParameters unchanged.
        /// </summary>
        public int Open(string filename, string storeType, tUsiOpenMode openmode, string additionalParameters)
        {
            string param = "<filename";
            if (openmode == TELRAVIK.USI.tUsiOpenMode.eUSI_OPENMODE_READONLY)
            { param += " readonly=\"yes\""; }
            param += ">" + filename.Replace("&", "&amp;").Replace("<", "&lt;") + "</filename>" + additionalParameters;

            return OpenParameter(storeType, param);
        }

        /// <summary>
        /// Connects a store from a plugin type and a parameter string instead of a file path, then
        /// returns the tdm_root key like the other Open variants.
        /// </summary>
        public int OpenParameter(string storeType, string paramString)
        {
            if (alreadyOpen_ == true)
            {
                throw new System.ApplicationException("Already opened!");
            }

            int environment = GetEnvironment_();

            int store = EnvironmentConnectParameterNT_(environment, storeType, paramString);
            if (store == 0)
            {
                throw new System.ApplicationException("Usi: Unable to open store!");
            }

            int instance = ElementGetRelation_(store, "/##tdm_root");
            alreadyOpen_ = true;

            return instance;
        }

        #endregion
        #region element functions

        /// <summary>
        /// Returns the keys of all instances reached from element by path. Each instance is
        /// registered through GetKey_, so every call adds new keys, even for instances seen before;
        /// they stay valid until Close. An empty list gives a zero-length array.
        /// </summary>
        public int[] ElementGetRelations(int element, string path)
        {
            int[] relations = new int[0];
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            IntPtr node = GetInstance_(element);

            IntPtr pathUsi = TELRAVIK.USI.Api.usiStringCreateW(path, ref stat);
            IntPtr relationInstances = TELRAVIK.USI.Api.usiNodeGetInstList(node, pathUsi, ref stat);
            TELRAVIK.USI.Api.usiStringFree(pathUsi, ref stat);

            // Both status and handle are checked, so a call that returns a list but reports
            // failure is treated as an error.
            if (TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS != stat || System.IntPtr.Zero == relationInstances)
            {
                throw new System.ApplicationException("Usi: Unable to get related elements!");
            }

            UInt32 size = TELRAVIK.USI.Api.usiInstListSize(relationInstances, ref stat);
            if (size > 0)
            {
                System.Array.Resize(ref relations, (int)size);
            }

            // The reset keeps a leftover status from usiInstListSize from stopping the loop. The
            // loop then stops at the first failed fetch; the list is released and the method
            // throws.
            stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            for (UInt32 loop = 0; loop < size; loop++)
            {
                IntPtr relInstance = TELRAVIK.USI.Api.usiInstListGetAt(relationInstances, loop, ref stat);
                if (stat != tUsiStatus.eUSI_SUCCESS)
                    break;
                relations[loop] = GetKey_(relInstance);
            }
            TELRAVIK.USI.Api.usiRelease(relationInstances);
            if (TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS != stat)
            {
                throw new System.ApplicationException("Usi: unable to get instances from list!");
            }
            return relations;
        }

       /// <summary>
       /// Collects property names in two passes. The first takes the model attributes of the
       /// element's entity, skipping those whose type is an instance, that is references to other
       /// elements. The second takes the instance's own attributes. Store and model handles are
       /// released as soon as the next handle has been obtained from them. The combined list is
       /// copied into an exactly sized array, keeping any name that appears in both passes.
       /// </summary>
       public string[] ElementGetPropertyNames(int element)
        {
            List<String> propertyList = new List<string>();

            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            IntPtr instPtr = GetInstance_(element);
            // list the attributes of the entity as well as the properties
            // loop over all attributes
            // get the store
            IntPtr store = TELRAVIK.USI.Api.usiInstanceGetStore(instPtr, ref stat);
            // get the store's model
            IntPtr storeModel = TELRAVIK.USI.Api.usiStoreGetModel(store, ref stat);
            Api.usiRelease(store);
            // get the entity of the instance
            IntPtr instEntity = TELRAVIK.USI.Api.usiModelGetEntityOfInstance(storeModel, instPtr, ref stat);
            Api.usiRelease(storeModel);
            // list attributes of the entity
            IntPtr attrList = TELRAVIK.USI.Api.usiEntityListAttributes(instEntity, ref stat);
            UInt32 sizeAttrList = TELRAVIK.USI.Api.usiContainerSize(attrList, ref stat);
            for (UInt32 loop = 0; loop < sizeAttrList; loop++)
            {
                IntPtr value = TELRAVIK.USI.Api.usiContainerGetStringByIndex(attrList, loop, ref stat);
                // channel is somehow special: it does not match the group's channel index since suppress_dote_index_tag is active in the config
                // --> filter attribute 'Channels'
                if (TELRAVIK.USI.tUsiType.eInstanceUsi != Api.usiEntityGetAttributeType(instEntity, value, ref stat))
                    propertyList.Add(StringCStrW(value, ref stat));
            }
            Api.usiRelease(instEntity);
            Api.usiRelease(attrList);
            // list the properties
            IntPtr propList = TELRAVIK.USI.Api.usiInstanceGetInstanceAttributes(instPtr, ref stat);
            UInt32 sizePropList = TELRAVIK.USI.Api.usiContainerSize(propList, ref stat);
            for (UInt32 loop = 0; loop < sizePropList; loop++)
            {
                IntPtr value = TELRAVIK.USI.Api.usiContainerGetStringByIndex(propList, loop, ref stat);
                propertyList.Add(StringCStrW(value, ref stat));
            }
            Api.usiRelease(propList);
            // copy strings to buffer
            string[] properties = new string[0];
            System.Array.Resize(ref properties, propertyList.Count);
            int index = 0;
            foreach (string value in propertyList)
            {
                properties[index++] = value;
            }
            return properties;
        }

        /// <summary>
        /// Returns a property as a boxed scalar, an array, or a DateTime or TimeSpan for time
        /// values. When the property is missing, empty or unreadable, the plain Object created
        /// first is returned unchanged; ElementGetPropertyValueIfExists_ recognises it by its exact
        /// type. The bulk lookup writes to its own status variable, and success is judged only by a
        /// non-null bulk handle.
        /// </summary>
        public Object ElementGetPropertyValue (int element, string propertyName)
        {
            Object propertyValue = new Object();
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            IntPtr instance = GetInstance_(element);

            IntPtr name = TELRAVIK.USI.Api.usiStringCreateW(propertyName, ref stat);
            TELRAVIK.USI.tUsiStatus statBulk = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            IntPtr bulk = TELRAVIK.USI.Api.usiInstanceGetBulk (instance, name, ref statBulk);
            TELRAVIK.USI.Api.usiStringFree(name, ref stat);

            if (System.IntPtr.Zero != bulk)
            {
                // Empty bulks are skipped, which is why an existing but empty property also
                // returns the bare Object.
                if (Api.usiBulkSize(bulk, ref stat) > 0)
                {
                    bool isTimeIndication = false;
                    // retrieve time values as strings
                    if (tUsiType.eTimeUsi == Api.usiBulkGetType(bulk, ref stat))
                    {
                        // Time bulks are retrieved as strings in the environment's digit format.
                        // isTimeIndication tells CopyContainerToObject_ to parse those strings
                        // back into DateTime or TimeSpan.
                        Api.usiBulkSetRetrievalType(bulk, tUsiType.eStringUsi, ref stat);
                        isTimeIndication = true;
                    }

                    IntPtr values = TELRAVIK.USI.Api.usiBulkGetValues(bulk, ref stat);
                    if (System.IntPtr.Zero != values)
                    {
                        this.CopyContainerToObject_(values, isTimeIndication, ref propertyValue);
                        Api.usiRelease(values);
                    }
                }
                Api.usiRelease(bulk);
            }

            return propertyValue;
        }

        /// <summary>
        /// A property exists when the bulk lookup returns a handle; the handle is released at once
        /// because only its presence matters.
        /// </summary>
        public bool ElementDoesPropertyExist(int element, string propertyName)
        {
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            IntPtr instance = GetInstance_(element);

            IntPtr name = TELRAVIK.USI.Api.usiStringCreateW(propertyName, ref stat);
            IntPtr bulk = TELRAVIK.USI.Api.usiInstanceGetBulk(instance, name, ref stat);
            TELRAVIK.USI.Api.usiStringFree(name, ref stat);

            if (System.IntPtr.Zero == bulk)
                return false;

            Api.usiRelease(bulk);
            return true;
        }

        /// <summary>
        /// Reads a channel's value type and element count from its group's matrix. The channel's
        /// group instance supplies the matrix of channel values, and the channel selects its own
        /// bulk within it. It throws if the channel has no group; a missing matrix or bulk leaves
        /// the outputs at eNoTypeUsi and 0.
        /// </summary>
        public void ChannelGetTypeAndSize (int channel, out TELRAVIK.USI.tUsiType type, out ulong size)
        {
            type = TELRAVIK.USI.tUsiType.eNoTypeUsi;
            size = 0;
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            IntPtr instance = GetInstance_ (channel);

            IntPtr groupName = TELRAVIK.USI.Api.usiStringCreateW ("group", ref stat);
            IntPtr group = TELRAVIK.USI.Api.usiNodeGetInstance (instance, groupName, ref stat);

            TELRAVIK.USI.Api.usiStringFree (groupName, ref stat);

            if (System.IntPtr.Zero == group)
            {
                throw new System.ApplicationException("USI: unable to get group!");
            }

            IntPtr matrix = TELRAVIK.USI.Api.usiInstanceGetTypedMatrix(group, (int) TELRAVIK.USI.tUsiMatrixPart.eUSI_MATRIXPART_CVALUES, ref stat);
            if (System.IntPtr.Zero != matrix)
            {
                IntPtr bulk = TELRAVIK.USI.Api.usiMatrixGetBulk(matrix, instance, ref stat);
                if (System.IntPtr.Zero != bulk)
                {
                    type = Api.usiBulkGetType(bulk, ref stat);
                    size = Api.usiBulkSize64(bulk, ref stat);

                    Api.usiRelease(bulk);
                }
                Api.usiRelease(matrix);
            }
            Api.usiRelease(group);
        } 

        /// <summary>
        /// Reads a subset of the channel's values, chosen by skip and count, from the same bulk
        /// that ChannelGetTypeAndSize inspects, converting them like property values. Only the
        /// status of the subset read is kept in stat2, and it is checked after all handles are
        /// released. Lookups that return null handles instead produce the plain Object unchanged.
        /// </summary>
        public Object ChannelGetValues (int channel, UInt64 skip, UInt64 count)
        {
            Object returnValue = new Object ();
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            TELRAVIK.USI.tUsiStatus stat2 = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;

            IntPtr instance = GetInstance_ (channel);

            IntPtr groupName = TELRAVIK.USI.Api.usiStringCreateW ("group", ref stat);
            IntPtr group = TELRAVIK.USI.Api.usiNodeGetInstance (instance, groupName, ref stat);

            TELRAVIK.USI.Api.usiStringFree (groupName, ref stat);

            if (System.IntPtr.Zero == group)
            {
                throw new System.ApplicationException("unable to get group!");
            }

            IntPtr matrix = TELRAVIK.USI.Api.usiInstanceGetTypedMatrix (group, (int) TELRAVIK.USI.tUsiMatrixPart.eUSI_MATRIXPART_CVALUES, ref stat);
            if (System.IntPtr.Zero != matrix)
            {
                IntPtr bulk = TELRAVIK.USI.Api.usiMatrixGetBulk (matrix, instance, ref stat);
                if (System.IntPtr.Zero != bulk)
                {
                    bool isTimeIndication = false;
                    // retrieve time values as strings
                    if (tUsiType.eTimeUsi == Api.usiBulkGetType(bulk, ref stat))
                    {
                        Api.usiBulkSetRetrievalType(bulk, tUsiType.eStringUsi, ref stat);
                        isTimeIndication = true;
                    }

                    IntPtr values = TELRAVIK.USI.Api.usiBulkGetValuesSubset (bulk, skip, count, ref stat2);
                    if (System.IntPtr.Zero != values)
                    {
                        this.CopyContainerToObject_ (values, isTimeIndication, ref returnValue);

                        TELRAVIK.USI.Api.usiRelease (values);
                    }
                    Api.usiRelease (bulk);
                }
                Api.usiRelease (matrix);
            }
            Api.usiRelease (group);

            if (TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS != stat2)
            {
                throw new System.ApplicationException("Usi: Error occured on retrieving values!");
            }
            return returnValue;
        }

        /// <summary>
        /// Falls back to defaultValue when the property value is null or is the bare Object that
        /// ElementGetPropertyValue returns for missing or empty properties. T only fixes the type
        /// of the default; a found value may be whatever type the store produced.
        /// </summary>
        private object ElementGetPropertyValueIfExists_<T>(int element, string propertyName, T defaultValue)
        {
            object value = ElementGetPropertyValue(element, propertyName);
            if (value == null || value.GetType() == typeof(System.Object))
                value = defaultValue;

            return value;
        }

        /// <summary>
        /// Returns false, with every output at its default, unless wf_samples exists; otherwise
        /// each waveform property is read separately and falls back to its own default. The
        /// unboxing casts need exact types: a wf_samples that is not a single Int32, or a
        /// wf_increment that is not a single Double, throws InvalidCastException. wf_start_time is
        /// returned as object because it may be a DateTime, a TimeSpan (stored year 0) or the
        /// default DateTime.
        /// </summary>
        public bool ChannelGetWaveFormProperties (int channel, out int wf_samples, out double wf_increment, out double wf_start_offset, out string wf_xname, out string wf_xunit_string, out string wf_time_pref, out object wf_start_time)
        {
            wf_samples = 0;
            wf_increment = System.Double.NaN;
            wf_start_offset = System.Double.NaN;
            wf_xname = "NoName";
            wf_xunit_string = "";
            wf_time_pref = "relative";
            // These assignments give every out parameter a value on the early-false path too.
            wf_start_time = new System.DateTime(1904, 1, 1);

            const string WF_SAMPLES = "wf_samples";
            const string WF_INCREMENT = "wf_increment";
            const string WF_START_OFFSET = "wf_start_offset";
            const string WF_XNAME = "wf_xname";
            const string WF_XUNIT_STRING = "wf_xunit_string";
            const string WF_TIME_PREF = "wf_time_pref";
            const string WF_START_TIME = "wf_start_time";

            if(false == ElementDoesPropertyExist(channel, WF_SAMPLES))
            {
                return false;
            }

            // wf_samples
            wf_samples = (int)ElementGetPropertyValueIfExists_<int>(channel, WF_SAMPLES, 0);
            // wf_increment
            wf_increment = (double)ElementGetPropertyValueIfExists_<double>(channel, WF_INCREMENT, System.Double.NaN);
            // wf_start_offset
            wf_start_offset = (double)ElementGetPropertyValueIfExists_<double>(channel, WF_START_OFFSET, System.Double.NaN);
            // wf_xname
            wf_xname = (string)ElementGetPropertyValueIfExists_<string>(channel, WF_XNAME, "NoName");
            // wf_xunit_string
            wf_xunit_string = (string)ElementGetPropertyValueIfExists_<string>(channel, WF_XUNIT_STRING, "");
            // wf_time_pref
            wf_time_pref = (string)ElementGetPropertyValueIfExists_<string>(channel, WF_TIME_PREF, "relative");
            // wf_start_time
            wf_start_time = ElementGetPropertyValueIfExists_<object>(channel, WF_START_TIME, new System.DateTime(1904, 1, 1));

            return true;
        }

        #endregion
        #endregion
        #region helper functions
        /// <summary>
        /// Keys grow by one per registration and are never reused, so Dictionary.Add cannot meet an
        /// existing key. In an unchecked context the increment wraps to negative values after
        /// int.MaxValue.
        /// </summary>
        private int GetKey_ (IntPtr element)
        {
            nextKey_++;
            keys_.Add (nextKey_, element);
            return nextKey_;
        }
        /// <summary>
        /// Connects a new handle to the configuration store through the cached environment. Callers
        /// wrap the result in USIPtr, and the handle is not registered in keys_. Getting the
        /// environment here creates and registers it even when no file has been opened.
        /// </summary>
        private IntPtr getConfigStore()
        {
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            int environment = GetEnvironment_();
            IntPtr environmentInstance = GetInstance_(environment);

            USIString configName = new USIString("ni.usi.config.datastore");
            IntPtr store = TELRAVIK.USI.Api.usiEnvironmentConnectStoreName(environmentInstance, configName.ptr(), System.IntPtr.Zero, ref stat);

            return store;
        }

        /// <summary>
        /// Translates a key to its native handle. Unknown keys, including those issued before Close
        /// and 0, throw ApplicationException.
        /// </summary>
        private IntPtr GetInstance_ (int key)
        {
            IntPtr element = System.IntPtr.Zero;
            if (keys_.TryGetValue(key, out element) == false)
            {
                throw new System.ApplicationException("Key is no longer valid!");
            }

            return element;
        }

        /// <summary>
        /// Copies size elements of type T from a native array into a new managed T[], marshaling
        /// each element from its byte offset. Example: for double, element 3 is read at array + 3 *
        /// 8 = array + 24. The address arithmetic goes through Int64 so it works for 64-bit
        /// pointers.
        /// </summary>
        private static void ArrayToObject_<T> (System.IntPtr array, UInt32 size, ref Object target)
        {
            T[] values = new T[0];
            System.Array.Resize (ref values, (int) size);
            for(UInt32 loop = 0; loop < size; loop++)
            {
                T value = (T) Marshal.PtrToStructure((System.IntPtr) ((Int64) array + loop * Marshal.SizeOf (typeof (T))), typeof (T));
                values [loop] = value;
            }
            target = values;
        }

        /// <summary>
        /// Converts a USI string handle to a .NET string. It throws on a zero handle and when
        /// usiStringCStrW yields no character pointer. The text comes from the begin field of the
        /// tUsiString structure marshaled from the handle's address.
        /// </summary>
        public static string StringCStrW(IntPtr usString, ref TELRAVIK.USI.tUsiStatus stat)
        {
            if (System.IntPtr.Zero == usString)
            {
                throw new System.ApplicationException("USI: 0 pointer instead of string object!");
            }
            IntPtr valuePtr = TELRAVIK.USI.Api.usiStringCStrW(usString, ref stat);
            if (System.IntPtr.Zero == valuePtr)
            {
                throw new System.ApplicationException("USI: String has no string pointer!");
            }
            tUsiString value = (tUsiString)Marshal.PtrToStructure(usString, typeof(tUsiString));
            return value.begin;
        }

        /// <summary>
        /// Turns a USI container into a .NET value by its element count. Exactly one element gives
        /// a boxed scalar of the matching CLR type, more than one gives a typed array, and zero
        /// elements or an unhandled type leave target as passed in. String and enum elements become
        /// strings, or DateTime/TimeSpan objects when isTimeVal is set. A native time container is
        /// first converted to strings and always parsed with GetTime_.
        /// </summary>
        private void CopyContainerToObject_ (System.IntPtr src, bool isTimeVal, ref Object target)
        {
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            UInt32 size = TELRAVIK.USI.Api.usiContainerSize(src, ref stat);
            if (1 == size)
            {
                TELRAVIK.USI.tUsiType type = TELRAVIK.USI.Api.usiContainerGetType(src, ref stat);
                switch (type)
                {
                    case TELRAVIK.USI.tUsiType.eInt8Usi:
                    {
                        target = Api.usiContainerGetScalarInt8(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eInt16Usi:
                    {
                        target = Api.usiContainerGetScalarInt16(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eInt32Usi:
                    {
                        target = Api.usiContainerGetScalarInt32(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eInt64Usi:
                    {
                        target = Api.usiContainerGetScalarInt64(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eUInt8Usi:
                    {
                        target = Api.usiContainerGetScalarUInt8(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eUInt16Usi:
                    {
                        target = Api.usiContainerGetScalarUInt16(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eUInt32Usi:
                    {
                        target = Api.usiContainerGetScalarUInt32(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eUInt64Usi:
                    {
                        target = Api.usiContainerGetScalarUInt64(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eFloat32Usi:
                    {
                        target = Api.usiContainerGetScalarFloat32(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eFloat64Usi:
                    {
                        target = Api.usiContainerGetScalarFloat64(src, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eStringUsi:
                    {
                        IntPtr value = Api.usiContainerGetScalarString(src, ref stat);
                        target = (isTimeVal == false) ? (System.Object)StringCStrW (value, ref stat) : (System.Object)GetTime_(StringCStrW(value, ref stat));
                        Api.usiStringFree (value, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eEnumUsi:
                    {
                        IntPtr value = Api.usiContainerGetScalarString(src, ref stat);
                        target = (isTimeVal == false) ? (System.Object)StringCStrW (value, ref stat) : (System.Object)GetTime_(StringCStrW(value, ref stat));
                        Api.usiStringFree (value, ref stat);
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eTimeUsi:
                    {
                        // Changing the container type to string makes its values come out in the
                        // time format set by GetEnvironment_, which GetTime_ parses by position.
                        Api.usiContainerChangeType (src, TELRAVIK.USI.tUsiType.eStringUsi, ref stat);
                        IntPtr value = Api.usiContainerGetScalarString(src, ref stat);
                        target = GetTime_(StringCStrW (value, ref stat));
                        Api.usiStringFree (value, ref stat);
                        break;
                    }
                    default:
                        break;
              }
            }
            if (size > 1)
            {
                TELRAVIK.USI.tUsiType type = TELRAVIK.USI.Api.usiContainerGetType(src, ref stat);
                switch (type)
                {
                    case TELRAVIK.USI.tUsiType.eInt8Usi:
                        {
                            // ArrayToObject_ reads the returned pointer as a contiguous block of
                            // size elements and copies them into a managed array.
                            ArrayToObject_<System.SByte>(Api.usiContainerGetArrayInt8 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eInt16Usi:
                        {
                            ArrayToObject_<System.Int16>(Api.usiContainerGetArrayInt16 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eInt32Usi:
                        {
                            ArrayToObject_<System.Int32>(Api.usiContainerGetArrayInt32 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eInt64Usi:
                        {
                            ArrayToObject_<System.Int64>(Api.usiContainerGetArrayInt64 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eUInt8Usi:
                        {
                            ArrayToObject_<byte>(Api.usiContainerGetArrayUInt8 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eUInt16Usi:
                        {
                            ArrayToObject_<System.UInt16>(Api.usiContainerGetArrayUInt16 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eUInt32Usi:
                        {
                            ArrayToObject_<System.UInt32>(Api.usiContainerGetArrayUInt32 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eUInt64Usi:
                        {
                            ArrayToObject_<System.UInt64>(Api.usiContainerGetArrayUInt64 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eFloat32Usi:
                        {
                            ArrayToObject_<float>(Api.usiContainerGetArrayFloat32 (src, ref stat), size, ref target);
                            break;
                        }
                    case TELRAVIK.USI.tUsiType.eFloat64Usi:
                        {
                            ArrayToObject_<double>(Api.usiContainerGetArrayFloat64 (src, ref stat), size, ref target);
                            break;
                        }
                    // Enums share the string branch, so enum values come back as strings.
                    case TELRAVIK.USI.tUsiType.eStringUsi:
                    case TELRAVIK.USI.tUsiType.eEnumUsi:
                    {
                        if(false == isTimeVal)
                        {
                            String[] values = new String[0];
                            System.Array.Resize (ref values, (int) size);
                            for(UInt32 loop = 0; loop < size; loop++)
                            {
                                IntPtr value = Api.usiContainerGetStringByIndex (src, loop, ref stat);
                                values [loop] = StringCStrW (value, ref stat);
                            }
                            target = values;
                        }
                        else
                        {
                            // Time results are stored in Object[] because one container can yield
                            // both DateTime and TimeSpan elements.
                            Object[] values = new Object[0];
                            System.Array.Resize (ref values, (int) size);
                            for(UInt32 loop = 0; loop < size; loop++)
                            {
                                IntPtr value = Api.usiContainerGetStringByIndex (src, loop, ref stat);
                                values [loop] = GetTime_(StringCStrW(value, ref stat));
                            }
                            target = values;
                        }
                        break;
                    }
                    case TELRAVIK.USI.tUsiType.eTimeUsi:
                        {
                            // cast to string
                            Api.usiContainerChangeType(src, tUsiType.eStringUsi, ref stat);

                            Object[] values = new Object[0];
                            System.Array.Resize (ref values, (int) size);
                            for(UInt32 loop = 0; loop < size; loop++)
                            {
                                IntPtr value = Api.usiContainerGetStringByIndex (src, loop, ref stat);
                                values [loop] = GetTime_(StringCStrW(value, ref stat));
                            }
                            target = values;
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Parses digits by fixed position: year 0-3, month 4-5, day 6-7, hour 8-9, minute 10-11,
        /// second 12-13, millisecond 14-16. Each field is read only when the string is long enough
        /// to hold it; otherwise it keeps its default (1 for month and day, 0 for the rest).
        /// Example: "00000000123045500" has 17 characters and year 0, so it returns the TimeSpan
        /// 12:30:45.500. Non-digit text makes Int32.Parse throw FormatException, and out-of-range
        /// fields make the constructors throw.
        /// </summary>
        private Object GetTime_ (string src)
        {
            UInt32 srcSize = (UInt32) src.Length;

            int year = 0;
            int month = 1;
            int day = 1;
            int hour = 0;
            int minute = 0;
            int second = 0;
            int millisecond = 0;

            if (srcSize >= 4)
            {
                year = Int32.Parse(src.Substring(0, 4));
            }

            if (srcSize >= 6)
            {
                month = Int32.Parse(src.Substring(4, 2));
            }

            if (srcSize >= 8)
            {
                day = Int32.Parse(src.Substring(6, 2));
            }

            if (srcSize >= 10)
            {
                hour = Int32.Parse(src.Substring(8, 2));
            }

            if (srcSize >= 12)
            {
                minute = Int32.Parse(src.Substring(10, 2));
            }

            if (srcSize >= 14)
            {
                second = Int32.Parse(src.Substring(12, 2));
            }

            // Milliseconds need all three digits, so a 15- or 16-character string keeps
            // millisecond 0.
            if (srcSize >= 17)
            {
                millisecond = Int32.Parse(src.Substring(14, 3));
            }

            // With year 0 the month and day are ignored, so a zero date part still gives a valid
            // TimeSpan. A string shorter than four characters also lands here and gives
            // TimeSpan.Zero.
            if (year == 0) // time indication
            {
                return new System.TimeSpan(0, hour, minute, second, millisecond);
            }

            return new DateTime(year, month, day, hour, minute, second, millisecond);
        }

        /// <summary>
        /// Returns the cached environment key, or creates the environment. It requests one for
        /// clientId_ with the store-support, data and header profile flags, registers it under a
        /// new key, and sets usiFormatStringTime so time values arrive as YYYYMMDDhhmmssfff digit
        /// strings, the layout GetTime_ parses. The key is cached only after the status and handle
        /// checks pass, so a failure throws and the next call tries again.
        /// </summary>
        private int GetEnvironment_()
        {
            if (environment_ != 0)
            {
                return environment_;
            }

            int environment = 0;
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            IntPtr name = TELRAVIK.USI.Api.usiStringCreateW(".net Interface", ref stat);
            // The profile flags are combined with OR and passed as a single UInt32 mask.
            IntPtr environmentHandle = TELRAVIK.USI.Api.usiGetEnvironment(clientId_, name, (UInt32)(TELRAVIK.USI.tUsiEnvironmentProfile.eUSI_PROFILESTORESUPPORT_ALL | TELRAVIK.USI.tUsiEnvironmentProfile.eUSI_PROFILE_DATA | TELRAVIK.USI.tUsiEnvironmentProfile.eUSI_PROFILE_HEADER), ref stat);
            TELRAVIK.USI.Api.usiStringFree(name, ref stat);
            if (System.IntPtr.Zero != environmentHandle)
            {
                environment = GetKey_(environmentHandle);

                // set global time format for the environment
                IntPtr nameOfKey = TELRAVIK.USI.Api.usiStringCreateW("YYYYMMDDhhmmssfff", ref stat);
                // The format string is passed to usiEnvironmentSetParameter inside a scalar string
                // container; the container and both temporary strings are released after the
                // parameter is set.
                IntPtr dataContainer = TELRAVIK.USI.Api.usiCreateContainer(ref stat);
                TELRAVIK.USI.Api.usiContainerSetScalarString(dataContainer, nameOfKey, ref stat);
                TELRAVIK.USI.Api.usiStringFree(nameOfKey, ref stat);
                IntPtr paramName = TELRAVIK.USI.Api.usiStringCreateW("usiFormatStringTime", ref stat);
                TELRAVIK.USI.Api.usiEnvironmentSetParameter(environmentHandle, paramName, dataContainer, ref stat);
                TELRAVIK.USI.Api.usiStringFree(paramName, ref stat);
                TELRAVIK.USI.Api.usiRelease(dataContainer);
            }

            if ((TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS != stat) || (System.IntPtr.Zero == environmentHandle))
            {
                throw new System.ApplicationException("USI: Unable to get environment!");
            }

            environment_ = environment;

            return environment;
        }

        /// <summary>
        /// Connects a file with an explicit plugin type and open mode, and returns the new store's
        /// key, or 0 when no store handle comes back. A failed connection does not throw, which
        /// lets Open try several plugins. The three temporary USI strings are freed right after the
        /// connect call.
        /// </summary>
        private int EnvironmentConnectFileNT_ (int environment, string filename, string storeType, TELRAVIK.USI.tUsiOpenMode openmode, string taggedmodel)
        {
            int store = 0;
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            IntPtr environmentInstance = GetInstance_ (environment);

            IntPtr filenameUsi = TELRAVIK.USI.Api.usiStringCreateW (filename, ref stat);
            IntPtr storeTypeUsi = TELRAVIK.USI.Api.usiStringCreateW (storeType, ref stat);
            IntPtr taggedModelUsi = TELRAVIK.USI.Api.usiStringCreateW (taggedmodel, ref stat);

            IntPtr storeHandle = TELRAVIK.USI.Api.usiEnvironmentConnectFile (environmentInstance, filenameUsi, storeTypeUsi, (UInt32) openmode, taggedModelUsi, System.IntPtr.Zero, ref stat);
            TELRAVIK.USI.Api.usiStringFree (filenameUsi, ref stat);
            TELRAVIK.USI.Api.usiStringFree (storeTypeUsi, ref stat);
            TELRAVIK.USI.Api.usiStringFree (taggedModelUsi, ref stat);
            if (System.IntPtr.Zero != storeHandle)
            {
                store = GetKey_ (storeHandle);
            }

            return store;
        }

        /// <summary>
        /// Like EnvironmentConnectFileNT_, but connects from a parameter string, and the store is
        /// always given the fixed name MyStore.
        /// </summary>
        private int EnvironmentConnectParameterNT_ (int environment, string storeType, string storeParam)
        {
            int store = 0;
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            IntPtr environmentInstance = GetInstance_ (environment);

            IntPtr storeName = TELRAVIK.USI.Api.usiStringCreateW ("MyStore", ref stat);
            IntPtr storeTypeUsi = TELRAVIK.USI.Api.usiStringCreateW (storeType, ref stat);
            IntPtr storeParamUsi = TELRAVIK.USI.Api.usiStringCreateW (storeParam, ref stat);

            IntPtr storeHandle = TELRAVIK.USI.Api.usiEnvironmentConnectParameter (environmentInstance, storeName, storeTypeUsi, storeParamUsi, System.IntPtr.Zero, ref stat);
            TELRAVIK.USI.Api.usiStringFree (storeName, ref stat);
            TELRAVIK.USI.Api.usiStringFree (storeTypeUsi, ref stat);
            TELRAVIK.USI.Api.usiStringFree (storeParamUsi, ref stat);
            if (System.IntPtr.Zero != storeHandle)
            {
                store = GetKey_ (storeHandle);
            }

            return store;
        }

        /// <summary>
        /// Resolves a single instance at path from node and returns its new key. Unlike the connect
        /// helpers, it throws when the status is not success or no instance is found.
        /// </summary>
        private int ElementGetRelation_ (int node, string path)
        {
            int element = 0;
            TELRAVIK.USI.tUsiStatus stat = TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS;
            IntPtr nodeInstance = GetInstance_ (node);

            IntPtr pathUsi = TELRAVIK.USI.Api.usiStringCreateW (path, ref stat);
            IntPtr unknownInstance = TELRAVIK.USI.Api.usiNodeGetInstance (nodeInstance, pathUsi, ref stat);
            TELRAVIK.USI.Api.usiStringFree (pathUsi, ref stat);
            if (System.IntPtr.Zero != unknownInstance)
            {
                element = GetKey_ (unknownInstance);
            }

            if ((TELRAVIK.USI.tUsiStatus.eUSI_SUCCESS != stat) || (System.IntPtr.Zero == unknownInstance))
            {
                throw new System.ApplicationException("Usi: Unable to get related element!");
            }

            return element;
        }
        #endregion
        #region data (don't touch)
        /// <summary>
        /// Maps each issued key to its native handle: the environment, stores and elements. Close
        /// releases every handle in it. Configuration-store handles from getConfigStore are not
        /// stored here.
        /// </summary>
        private Dictionary<int, IntPtr> keys_;
        /// <summary>
        /// Last key issued. It starts at 0, so issued keys begin at 1.
        /// </summary>
        private int nextKey_;
        /// <summary>
        /// Set by a successful Open and cleared by Close. The Open variants refuse to run while it
        /// is set, and Close does nothing while it is clear.
        /// </summary>
        private bool alreadyOpen_;
        /// <summary>
        /// Client id passed to usiGetEnvironment when the environment is created.
        /// </summary>
        private UInt32 clientId_;
        /// <summary>
        /// Key of the cached environment; 0 before one exists and after Close.
        /// </summary>
        private int environment_;

        /// <summary>
        /// Keeps Dispose(bool) from running its cleanup twice.
        /// </summary>
        private bool disposed = false;
        #endregion
    }
}
