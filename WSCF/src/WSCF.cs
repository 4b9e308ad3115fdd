/*
 * Exposes an object to WebSocket clients through one of its interfaces, and keeps a registry of
 * named connection addresses for client connections. FObjServiceClientManager is a singleton
 * created on first access: it loads default addresses and then saved addresses from JSON files,
 * hands an address to each WebSocketClient that asks by name, and redirects every registered
 * client when that name's address changes. Reflect_Proxy is a WebSocketSharp behavior that needs
 * Init with an interface type and a target object. It then pushes property changes and marked
 * events as PkgData JSON, and answers incoming requests to read all properties, set properties or
 * call interface methods. Every subscription it makes is recorded and undone when the session
 * closes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WSCF
{
    /// <summary>
    /// OptIn means only [JsonProperty] members are written or read, so the JSON file holds
    /// ConnAddrs alone and DefaultAddrs never reaches it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FObjServiceClientManager
    {
        NLog.ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Load fills this through PopulateObject, which appends to the existing list because there
        /// is no setter; each entry's Clients list is not persisted.
        /// </summary>
        [JsonProperty]
        public List<ConnAddr> ConnAddrs
        {
            get;
        } = new List<ConnAddr>();
        /// <summary>
        /// Filled only by LoadDefault and consulted only when a name is requested that ConnAddrs
        /// does not yet hold.
        /// </summary>
        public List<ConnDefaultAddr> DefaultAddrs
        {
            get;
        } = new List<ConnDefaultAddr>();
        /// <summary>
        /// Relative paths, so both files are resolved against the process's current directory.
        /// </summary>
        string filename = "serviceManager.json";
        string file_default_path = "default/serviceManager.default.json";

        static FObjServiceClientManager instance = null;
        /// <summary>
        /// The first access creates the instance and runs Load, so the files are read once and
        /// later changes to them are not picked up.
        /// </summary>
        public static FObjServiceClientManager Instance
        {
            get {
                if (instance == null)
                {
                    instance = new FObjServiceClientManager();
                    instance.Load();
                }
                return instance;
            }
        }

        /// <summary>
        /// Finds or creates the entry for connName, registers the client on it, and returns its
        /// address. For example, if "A" is not saved but the defaults map "A" to some address, a
        /// new entry with that address is added, and later calls for "A" reuse it; the new entry
        /// reaches disk only through Save.
        /// </summary>
        public string Connect_to_Another_OBJSys(string connName, WebSocketClient wsClient)//返回连接地址
        {
            ConnAddr connAddr = ConnAddrs.Find(c => c.ConnName == connName);
            if (connAddr == null)
            {
                // Used only when neither the saved list nor the defaults know the name.
                string addr = "0.0.0.1:12345";
                ConnDefaultAddr defaultAddr = DefaultAddrs.Find(c => c.ConnName == connName);
                if (defaultAddr != null)
                    addr = defaultAddr.Addr;
                connAddr = new ConnAddr()
                {
                    ConnName = connName,
                    Addr = addr
                };
                ConnAddrs.Add(connAddr);
            }


            // The check keeps a client from being listed twice, so ReConnect redirects it once per
            // change.
            if (!connAddr.Clients.Contains(wsClient))
            {
                connAddr.Clients.Add(wsClient);
            }
            return connAddr.Addr;
        }
        public void ObjClientDisponse(WebSocketClient wsClient)
        {
            // A client with no ServerName is left untouched; otherwise it is removed from the
            // first entry whose list holds it.
            if (string.IsNullOrEmpty(wsClient.ServerName)) return;
            ConnAddr connAddr = ConnAddrs.Find(c => c.Clients.Contains(wsClient));
            if (connAddr != null)
                connAddr.Clients.Remove(wsClient);
        }

        /// <summary>
        /// Unknown names are logged and ignored rather than added. The new address is kept in
        /// memory only, so it survives a restart only if Save is called.
        /// </summary>
        public void ReConnect(string connName, string addr)
        {
            ConnAddr connAddr = ConnAddrs.Find(c => c.ConnName == connName);
            if (connAddr == null)
            {
                logger.Error(String.Format("ReConnect({0},{1}), 不能找到 ConnAddr", connName, addr));
                return;
            }

            connAddr.Addr = addr;
            foreach (var client in connAddr.Clients)
            {
                client.ReConnect(addr);
            }
        }
        void LoadDefault()
        {
            // A missing file, an unreadable file or bad JSON leaves DefaultAddrs unchanged; a file
            // containing null makes AddRange throw, which the catch also swallows.
            if (!File.Exists(file_default_path)) return;
            try
            {
                string json = File.ReadAllText(file_default_path);
                var list = JsonConvert.DeserializeObject<List<ConnDefaultAddr>>(json);
                DefaultAddrs.AddRange(list);
            }
            catch (Exception)
            { }

        }
        void Load()
        {
            // Defaults load first so they are available before any saved entry; a failing saved
            // file is ignored and leaves ConnAddrs with whatever was read.
            LoadDefault();
            if (File.Exists(filename))
            {
                try
                {
                    string json = File.ReadAllText(filename);
                    JsonConvert.PopulateObject(json, this);
                }
                catch
                { }
            }
        }
        public void Save()
        {
            try
            {
                // Writes only connection names and addresses, replacing the whole file.
                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(filename, json);
            }
            catch (Exception ex)
            {
                // The caller learns that the settings were not saved.
                logger.Error(ex);
                throw;
            }
        }


    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ConnAddr
    {
        [JsonProperty]
        public string ConnName;
        [JsonProperty]
        public string Addr;
        /// <summary>
        /// Live clients for this address; without [JsonProperty] they are never saved or loaded.
        /// </summary>
        public List<WebSocketClient> Clients = new List<WebSocketClient>();
    }
    /// <summary>
    /// Has no attributes, so Newtonsoft reads both public fields from the default file by their
    /// names.
    /// </summary>
    public class ConnDefaultAddr
    {
        public string ConnName;
        public string Addr;
    }

    public class Reflect_OBJ_INTERFACE
    {
        /// <summary>
        /// Method parameters with these names, compared without case, are filled by the proxy
        /// instead of from the request data.
        /// </summary>
        public const string asyncDelegate = "asyncDelegate";
        public const string asyncContext = "asyncContext";
        /// <summary>
        /// Members travel as their name strings and are parsed back with Enum.Parse, so renaming
        /// one changes the wire protocol.
        /// </summary>
        public enum PkgName
        {
            PUSH_Event,
            PUSH_PropertyChanged,
            CALL_GetAllProperties,
            CALL_SetProperty,
            CALL_MethodInvoke,
        }

        public class ReflectData
        {
            public string name;
            public JToken data;
        }
        public class PkgData
        {
            /// <summary>
            /// Correlates a request with its reply; pushes send null.
            /// </summary>
            public string guid;
            public string name;
            public JToken data;
            public PkgData()
            { }
            public PkgData(PkgName name, string guid, JToken data)
            {
                this.name = name.ToString();
                this.guid = guid;
                this.data = data;
            }
        }

    }

    /// <summary>
    /// Subscribes to the target's notifications and turns them into outgoing messages, and
    /// dispatches incoming messages onto the target by reflection.
    /// </summary>
    public class Reflect_Proxy : WebSocketBehavior, IDisposable
    {
        static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stores the object an unsubscribe applies to, so nested objects captured at Init are
        /// unsubscribed even if the properties now return other objects.
        /// </summary>
        class DisposeAction
        {
            public Action<object> Dispose;
            public object Obj;
            public DisposeAction(Action<object> dispose, object obj)
            {
                this.Dispose = dispose;
                this.Obj = obj;
            }
            public void Do()
            {
                Dispose(Obj);
            }
        }

        Type interfaceType;
        object obj;

        /// <summary>
        /// True while CALL_SetProperty populates the target, so the change notifications it raises
        /// are not pushed back.
        /// </summary>
        public bool ignoreSet = false;
        List<AnyEvent> anyEvents = new List<AnyEvent>();

        /// <summary>
        /// Maps each nested notifying object to its dotted path from the target, such as
        /// "Motor.Sensor".
        /// </summary>
        Dictionary<object, string> subProperties = new Dictionary<object, string>();
        /// <summary>
        /// Property names that GetAllProperties returns, SetProperty accepts and top-level change
        /// notifications push.
        /// </summary>
        List<string> properties = new List<string>();

        public bool isAlive = false;

        List<DisposeAction> DisposeActions = new List<DisposeAction>();
        public Reflect_Proxy()
        {
        }
        /// <summary>
        /// Must run before any message arrives, since OnMessage reads obj and properties; obj is
        /// expected to implement interfaceType.
        /// </summary>
        public void Init(Type interfaceType, object obj)
        {
            this.interfaceType = interfaceType;
            this.obj = obj;
            InitPropertyChanged();
            InitPropertyPush();
            InitEventPush();
        }

        void InitPropertyChanged()
        {
            // Without INotifyPropertyChanged the top-level property list stays empty apart from
            // names that InitPropertyPush adds.
            if (!typeof(INotifyPropertyChanged).IsAssignableFrom(interfaceType))
                return;
            (obj as INotifyPropertyChanged).PropertyChanged += Obj_PropertyChanged;
            DisposeActions.Add(new DisposeAction((_obj) => {
                (_obj as INotifyPropertyChanged).PropertyChanged -= Obj_PropertyChanged;
            },obj));

            //备忘：property不支持多重继承
            List<Type> interfaceTypes = new List<Type>();
            interfaceTypes.Add(interfaceType);
            // GetProperties on an interface omits members of its base interfaces, so they are
            // gathered explicitly; a name found in several interfaces is kept once.
            interfaceTypes.AddRange(interfaceType.GetInterfaces());

            List<PropertyInfo> propertyInfos = new List<PropertyInfo>();
            foreach (Type type in interfaceTypes)
            {
                propertyInfos.AddRange(type.GetProperties());
            }
            foreach (PropertyInfo property in propertyInfos)
            {
                if (property.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                {
                    continue;
                }
                if (properties.Contains(property.Name))
                {
                    continue;
                }
                properties.Add(property.Name);
            }
        }
        /// <summary>
        /// Only events marked [Push] are forwarded, each once by name. AnyEvent supplies a plain
        /// EventHandler, so such events must use that delegate type or AddEventHandler throws.
        /// </summary>
        void InitEventPush()
        {

            List<Type> interfaceTypes = new List<Type>();
            interfaceTypes.Add(interfaceType);
            interfaceTypes.AddRange(interfaceType.GetInterfaces());

            List<EventInfo> eventInfos = new List<EventInfo>();
            foreach (Type type in interfaceTypes)
            {
                eventInfos.AddRange(type.GetEvents());
            }
            foreach (EventInfo eventInfo in eventInfos)
            {
                PushAttribute pushAttr = eventInfo.GetCustomAttribute<PushAttribute>();
                if (pushAttr == null)
                {
                    continue;
                }
                if (anyEvents.Any(ae => ae.eventName == eventInfo.Name))
                {
                    continue;
                }

                AnyEvent anyEvent = new AnyEvent()
                {
                    eventName = eventInfo.Name,
                    PushObjInfoEx = rd =>
                    {

                        Reflect_OBJ_INTERFACE.PkgData pkgData = new Reflect_OBJ_INTERFACE.PkgData(
                            Reflect_OBJ_INTERFACE.PkgName.PUSH_Event,
                            null,
                            JObject.FromObject(rd));
                        var json = JsonConvert.SerializeObject(pkgData);
                        SendEx(json);
                    }
                };
                eventInfo.AddEventHandler(obj, anyEvent.eventHandler);
                // The foreach variables are fresh per iteration, so each action removes its own
                // handler.
                DisposeActions.Add(new DisposeAction((_obj) => {
                    eventInfo.RemoveEventHandler(_obj, anyEvent.eventHandler);
                }, obj));
                anyEvents.Add(anyEvent);
            }
        }
        /// <summary>
        /// Adds each qualifying property name to properties and then subscribes to the object tree
        /// under it, looking up the property on the target's concrete type.
        /// </summary>
        void InitPropertyPush()
        {
            //备忘：property不支持多重继承
            List<Type> interfaceTypes = new List<Type>();
            interfaceTypes.Add(interfaceType);
            interfaceTypes.AddRange(interfaceType.GetInterfaces());

            List<PropertyInfo> propertyInfos = new List<PropertyInfo>();
            foreach (Type type in interfaceTypes)
                propertyInfos.AddRange(type.GetProperties());
            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                if (!IsPropertyPush(propertyInfo))
                {
                    continue;
                }
                if (!properties.Contains(propertyInfo.Name))
                {
                    properties.Add(propertyInfo.Name);
                }
                InitSubPropertyPush(obj.GetType().GetProperty(propertyInfo.Name), obj, null);
            }
        }

        /// <summary>
        /// Qualifies only read-only properties marked [PropertyPush] whose type raises change
        /// notifications, since the subscription is made once at Init.
        /// </summary>
        bool IsPropertyPush(PropertyInfo propertyInfo)
        {
            if (propertyInfo.GetCustomAttribute<PropertyPushAttribute>() == null)
                return false;
            if (propertyInfo.CanWrite)
                return false;
            if (!typeof(INotifyPropertyChanged).IsAssignableFrom(propertyInfo.PropertyType))
                return false;
            return true;
        }
        /// <summary>
        /// Recurses through marked properties of the declared type, building the path. The value
        /// must be non-null at Init, because the handler is attached to it directly, and the same
        /// instance reached by two paths makes Dictionary.Add throw.
        /// </summary>
        void InitSubPropertyPush(PropertyInfo propertyInfo, object obj, string parentName)
        {
            object subObj = propertyInfo.GetValue(obj);
            string name = parentName == null ? propertyInfo.Name : parentName + "." + propertyInfo.Name;
            subProperties.Add(subObj, name);
            (subObj as INotifyPropertyChanged).PropertyChanged += Sub_PropertyChanged;
            DisposeActions.Add(new DisposeAction((_obj) => {
                (_obj as INotifyPropertyChanged).PropertyChanged -= Sub_PropertyChanged;
            }, subObj));
            PropertyInfo[] subPropertyInfos = propertyInfo.PropertyType.GetProperties();
            foreach (var subPi in subPropertyInfos)
            {
                if (!IsPropertyPush(subPi))
                {
                    continue;
                }
                InitSubPropertyPush(subPi, subObj, name);
            }
        }
        /// <summary>
        /// Sends {name: value} only for names in properties, reading the value through the target's
        /// concrete type.
        /// </summary>
        void Obj_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ignoreSet)
                return;
            if (interfaceType == null)
                return;
            if (!properties.Contains(e.PropertyName))
                return;
            object val = obj.GetType().GetProperty(e.PropertyName).GetValue(sender);
            JObject jobj = new JObject();
            if (val == null)
                jobj.Add(e.PropertyName, null);
            else
                jobj.Add(e.PropertyName, JToken.FromObject(val));

            Reflect_OBJ_INTERFACE.PkgData pkgData = new Reflect_OBJ_INTERFACE.PkgData(
                Reflect_OBJ_INTERFACE.PkgName.PUSH_PropertyChanged,
                null,
                jobj);
            var json = JsonConvert.SerializeObject(pkgData);
            SendEx(json);
        }
        /// <summary>
        /// Send errors are logged and not rethrown, so a failed socket does not raise into the code
        /// that fired the event.
        /// </summary>
        void SendEx(string msg)
        {
            try
            {
                Send(msg);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
        /// <summary>
        /// Wraps the changed value in one object per path segment, innermost first. For path
        /// "Motor.Sensor" and Value = 5, the loop turns {"Value":5} into {"Sensor":{"Value":5}} and
        /// then {"Motor":{"Sensor":{"Value":5}}}. Only [JsonIgnore] filters sub-object properties.
        /// </summary>
        void Sub_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ignoreSet)
                return;
            if (!subProperties.ContainsKey(sender))
                return;
            var type = sender.GetType();
            var propertyInfo = type.GetProperty(e.PropertyName);
            if (propertyInfo == null) return;
            if (propertyInfo.GetCustomAttribute<JsonIgnoreAttribute>() != null) return;
            string host = subProperties[sender];

            string[] names = host.Split('.');
            if (names.Count() == 0) return;

            object val = propertyInfo.GetValue(sender);
            JObject jobj = new JObject();
            if (val == null)
                jobj.Add(propertyInfo.Name, null);
            else
                jobj.Add(propertyInfo.Name, JToken.FromObject(val));
            JObject parentJObj = null;
            for (int i = 0; i < names.Count(); i++)
            {
                int index = names.Count() - 1 - i;
                parentJObj = new JObject();
                parentJObj.Add(names[index], jobj);
                jobj = parentJObj;
            }

            Reflect_OBJ_INTERFACE.PkgData pkgData = new Reflect_OBJ_INTERFACE.PkgData(
                Reflect_OBJ_INTERFACE.PkgName.PUSH_PropertyChanged,
                null,
                parentJObj);
            var json = JsonConvert.SerializeObject(pkgData);
            SendEx(json);
        }
        protected override void OnOpen()
        {
            base.OnOpen();
            isAlive = true;
        }
        /// <summary>
        /// Disposing on close removes every handler this session attached, so the target stops
        /// calling into a closed proxy.
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
            isAlive = false;
            Dispose();
        }


        protected override void OnMessage(MessageEventArgs e)
        {
            // Binary frames are ignored.
            if (!e.IsText) return;
            var pkgData = JsonConvert.DeserializeObject<Reflect_OBJ_INTERFACE.PkgData>(e.Data);
            OnMessage(pkgData);
        }
        void OnMessage(Reflect_OBJ_INTERFACE.PkgData pkgData)
        {
            // An unknown or null name makes Enum.Parse throw; PUSH_ names parse but fall to
            // default and are ignored.
            object target = Enum.Parse(typeof(Reflect_OBJ_INTERFACE.PkgName), pkgData.name);
            switch (target)
            {
                case Reflect_OBJ_INTERFACE.PkgName.CALL_GetAllProperties:
                    JObject jobj = new JObject();
                    Type type = obj.GetType();
                    foreach (string name in properties)
                    {
                        var pi = type.GetProperty(name);
                        var val = pi.GetValue(obj);
                        if (val == null)
                            jobj.Add(pi.Name, null);
                        else
                            jobj.Add(pi.Name, JToken.FromObject(val));
                    }
                    // The request object is reused, so the reply carries the caller's guid and
                    // name with data replaced.
                    pkgData.data = jobj;
                    var json = JsonConvert.SerializeObject(pkgData);
                    SendEx(json);
                    break;
                case Reflect_OBJ_INTERFACE.PkgName.CALL_SetProperty:
                    ignoreSet = true;
                    // The finally resets ignoreSet even when population throws.
                    try
                    {
                        // Only the interface's properties are set, as only its methods are called.
                        string jsontext = new JObject(((JObject)pkgData.data).Properties().Where(p => properties.Contains(p.Name))).ToString();
                        JsonConvert.PopulateObject(jsontext, obj);
                    }
                    finally
                    {
                        ignoreSet = false;
                    }
                    break;
                case Reflect_OBJ_INTERFACE.PkgName.CALL_MethodInvoke:
                    Reflect_OBJ_INTERFACE.ReflectData rd = pkgData.data.ToObject<Reflect_OBJ_INTERFACE.ReflectData>();
                    if (!IsInterfaceMethod(rd.name))
                    {
                        logger.Error(String.Format("CALL_MethodInvoke({0}), 不是接口方法", rd.name));
                        break;
                    }
                    // The method is resolved on the concrete type by name after the name check.
                    // Its return value is discarded, so results reach the caller only through
                    // asyncDelegate.
                    MethodInfo methodInfo = obj.GetType().GetMethod(rd.name);
                    ParameterInfo[] paramInfos = methodInfo.GetParameters();
                    object[] parameters = new object[paramInfos.Count()];
                    for (int i = 0; i < parameters.Count(); i++)
                    {
                        Type parameterType = paramInfos[i].ParameterType;
                        string parameterName = paramInfos[i].Name;
                        if (string.Compare(parameterName, Reflect_OBJ_INTERFACE.asyncDelegate, true) == 0)
                        {
                            parameters[i] = new AsyncCBHandler(asyncDelegate);
                        }
                        else if (string.Compare(parameterName, Reflect_OBJ_INTERFACE.asyncContext, true) == 0)
                        {
                            parameters[i] = new CallContext()
                            {
                                methodName = rd.name,
                                guid = pkgData.guid
                            };
                        }
                        else
                        {
                            // Every other parameter must appear in rd.data under its exact name,
                            // or the indexer returns null and the conversion throws.
                            parameters[i] = rd.data[parameterName].ToObject(parameterType);
                        }
                    }
                    methodInfo.Invoke(obj, parameters);
                    break;
                default:
                    break;
            }
        }


        private bool IsInterfaceMethod(string name)
        {
            // Only names are compared, so any method with a matching name on the interface or any
            // interface it inherits passes.
            if (interfaceType == null || string.IsNullOrEmpty(name))
                return false;
            if (interfaceType.GetMethods().Any(m => m.Name == name))
                return true;
            return interfaceType.GetInterfaces().Any(t => t.GetMethods().Any(m => m.Name == name));
        }

        class CallContext
        {
            public string methodName;
            public string guid;
        }
        /// <summary>
        /// Passed to methods as their callback; it sends a CALL_MethodInvoke reply carrying the
        /// request's guid, so the caller can match it to its call whenever it arrives.
        /// </summary>
        void asyncDelegate(object asyncContext, object retData)
        {
            CallContext cc = (CallContext)asyncContext;

            Reflect_OBJ_INTERFACE.ReflectData rd = new Reflect_OBJ_INTERFACE.ReflectData()
            {
                name = cc.methodName,
                data = retData == null ? null : JToken.FromObject(retData)
            };

            Reflect_OBJ_INTERFACE.PkgData pkgData = new Reflect_OBJ_INTERFACE.PkgData(Reflect_OBJ_INTERFACE.PkgName.CALL_MethodInvoke,
                cc.guid,
                JToken.FromObject(rd));
            var json = JsonConvert.SerializeObject(pkgData);
            SendEx(json);
        }

        /// <summary>
        /// Runs each unsubscribe once; clearing the list makes a later call do nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var da in DisposeActions)
            {
                da.Do();
            }
            DisposeActions.Clear();
        }
    }

    /// <summary>
    /// The delegate is created once in the constructor, so the same instance is used for adding and
    /// removing the handler.
    /// </summary>
    class AnyEvent
    {
        public string eventName;

        public Action<Reflect_OBJ_INTERFACE.ReflectData> PushObjInfoEx;


        public EventHandler eventHandler;
        public AnyEvent()
        {
            eventHandler = new EventHandler(Obj_AnyEvent);
        }

        private void Obj_AnyEvent(object sender, EventArgs e)
        {
            // Serializes the EventArgs' public members; the sender is not sent.
            Reflect_OBJ_INTERFACE.ReflectData rd = new Reflect_OBJ_INTERFACE.ReflectData()
            {
                name = eventName,
                data = JObject.FromObject(e)
            };

            PushObjInfoEx?.Invoke(rd);
        }
    }


}
