/*
 * Keeps a client object in step with a service object over the WebSocket connection, driven by the
 * attributes found on InterfaceType. At construction, reflection over InterfaceType and its base
 * interfaces fills four tables: property names to send on change, pushed sub-objects with their
 * dotted paths, pushed events with trigger method names, and callable methods with reply types.
 * Local changes go out as CALL_SetProperty packages. On open the client asks for every property,
 * and OnMessage merges pushed values, runs trigger methods for pushed events and hands method
 * replies to the callback that Call stored under the same guid.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static WSCF.Reflect_OBJ_INTERFACE;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace WSCF
{

     /// <summary>
     /// Receives the context given to Call and the reply data, already converted to the type named
     /// by the method's [Call] attribute.
     /// </summary>
     public delegate void AsyncCBHandler(object asyncContext, object retData);

    public class Reflect_SeviceClient:WebSocketClient
    {
        /// <summary>
        /// While true, property changes are not sent; OnMessage sets it while merging server data
        /// so those writes are not echoed back to the service.
        /// </summary>
        public bool ignoreSet;
        /// <summary>
        /// A subclass overrides this to name the interface whose attributes drive registration;
        /// null leaves every table empty.
        /// </summary>
        protected virtual Type InterfaceType => null;

        class AnyEvent
        {
            public string name;
            public string triggerName;
            public Type retType;
        }
        class AnyCall
        {
            public string name;
            public Type retType;
        }
        class AnyMethodInvoke
        {
            public string guid;
            public AsyncCBHandler asyncDelegate;
            public object asyncContext;
        }

        List<AnyEvent> anyEvents = new List<AnyEvent>();
        List<AnyCall> anyCalls = new List<AnyCall>();
        /// <summary>
        /// Pending Call requests, matched by package guid; an entry is removed when its
        /// CALL_MethodInvoke reply arrives.
        /// </summary>
        List<AnyMethodInvoke> anyMethodInvokes = new List<AnyMethodInvoke>();
        /// <summary>
        /// Maps each pushed sub-object instance to its dotted path from this client, e.g.
        /// "Motor.Axis".
        /// </summary>
        Dictionary<object, string> subProperties = new Dictionary<object, string>();
        /// <summary>
        /// Names of InterfaceType properties that are sent to the service when they change on this
        /// client.
        /// </summary>
        List<string> properties = new List<string>();

        public Reflect_SeviceClient(string serverName, bool isByConnName, string addrOrConnName) : base(serverName)
        {
            // The tables are filled before Init starts connecting on another thread, so an early
            // message finds them ready.
            init();
            if (!isByConnName)
            {
                Init(addrOrConnName);
            }
            else
            {
                InitByConnName(addrOrConnName);
            }
        }

        void init()
        {
            // Without an interface there is nothing to register; the handlers check for null.
            if (InterfaceType == null)
                return;
            InitPropertyChanged();
            InitPropertyPush();
            InitEventPush();
            InitCall();
        }

        /// <summary>
        /// 如果该属性的类型实现了 INotifyPropertyChanged接口，那么认为
        /// 被访问对象是Service里的。
        /// 客户端若对属性的set值就会同步到Service上。
        /// </summary>
        void InitPropertyChanged()
        {
            // Only an interface that itself extends INotifyPropertyChanged gets its properties
            // sent on change; the handler listens to this client's own PropertyChanged event.
            if (!typeof(INotifyPropertyChanged).IsAssignableFrom(InterfaceType))
                return;
            this.PropertyChanged += Obj_PropertyChanged;

            List<Type> types = new List<Type>();
            types.Add(InterfaceType);
            // Type.GetProperties on an interface does not return members of the interfaces it
            // extends, so those are gathered as well.
            types.AddRange(InterfaceType.GetInterfaces());

            List<PropertyInfo> infos = new List<PropertyInfo>();
            foreach (Type t in types)
            {
                infos.AddRange(t.GetProperties());
            }

            foreach (PropertyInfo info in infos)
            {
                if (info.GetCustomAttribute<Newtonsoft.Json.JsonIgnoreAttribute>() != null)
                    continue;
                // A name declared on several interfaces is kept once.
                if (properties.Contains(info.Name))
                    continue;
                properties.Add(info.Name);
            }
        }

        void InitPropertyPush()
        {
            List<Type> types = new List<Type>();
            types.Add(InterfaceType);
            types.AddRange(InterfaceType.GetInterfaces());

            List<PropertyInfo> infos = new List<PropertyInfo>();
            foreach (Type t in types)
                infos.AddRange(t.GetProperties());

            foreach (PropertyInfo info in infos)
            {
                if (!IsPropertyPush(info))
                    continue;
                // The value is read through the concrete client's property of the same name,
                // because this object, not the interface, holds the instance.
                InitSubPropertyPush(this.GetType().GetProperty(info.Name), this, null);
            }
        }

        /// <summary>
        /// The same test is used for root and nested properties: [PropertyPush], no setter, and a
        /// type implementing INotifyPropertyChanged.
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
        /// Subscribes to the object held by propertyInfo on obj, then recurses into its own pushed
        /// properties and extends the path: root Motor with child Axis registers "Motor", then
        /// "Motor.Axis". The value must be non-null and each instance can be registered once, since
        /// Dictionary.Add throws on a null or repeated key.
        /// </summary>
        void InitSubPropertyPush(PropertyInfo propertyInfo, object obj, string parentName)
        {
            object p = propertyInfo.GetValue(obj);
            string name = (parentName == null) ? propertyInfo.Name : (parentName + "." + propertyInfo.Name);
            subProperties.Add(p, name);

            ((INotifyPropertyChanged)p).PropertyChanged += Sub_PropertyChanged;

            PropertyInfo[] infos = propertyInfo.PropertyType.GetProperties();

            foreach (PropertyInfo info in infos)
            {
                if (!IsPropertyPush(info))
                    continue;
                InitSubPropertyPush(info,
                      p,
                     name);
            }
        }

        private void InitEventPush()
        {
            List<Type> types = new List<Type>();
            types.Add(InterfaceType);
            types.AddRange(InterfaceType.GetInterfaces());

            List<EventInfo> infos = new List<EventInfo>();
            foreach (Type type in types)
            {
                infos.AddRange(type.GetEvents());
            }

            foreach (EventInfo eventInfo in infos)
            {
                PushAttribute attri = eventInfo.GetCustomAttribute<PushAttribute>();
                if (attri == null)
                    continue;
                // An event declared on several interfaces is registered once, by name.
                if (anyEvents.Any(ae => { return ae.name == eventInfo.Name; }))
                    continue;

                string triggerName;
                // For example, event Alarm with no TriggerName is handled by a method named
                // Trigger_Alarm.
                if (string.IsNullOrEmpty(attri.TriggerName))
                {
                    triggerName = "Trigger_" + eventInfo.Name;
                }
                else
                {
                    triggerName = attri.TriggerName;

                }
                AnyEvent ae = new AnyEvent()
                {
                    name = eventInfo.Name,
                    triggerName = triggerName,
                    retType = attri.EventArgsType
                };
                this.anyEvents.Add(ae);
            }
            

        }

        private void InitCall()
        {
            List<Type> types = new List<Type>();
            types.Add(InterfaceType);
            types.AddRange(InterfaceType.GetInterfaces());

            List<MethodInfo> infos = new List<MethodInfo>();
            foreach (Type type in types)
            {
                infos.AddRange(type.GetMethods());
            }

            foreach (MethodInfo methodInfo in infos)
            {
                CallAttribute attri = methodInfo.GetCustomAttribute<CallAttribute>();
                if (attri == null)
                    continue;
                // Calls are keyed by method name only, so overloads share the reply type of the
                // first one found.
                if (anyCalls.Any(ae => { return ae.name == methodInfo.Name; }))
                    continue;
                AnyCall ae = new AnyCall()
                {
                    name = methodInfo.Name,
                    retType = attri.ReponseType
                };
                this.anyCalls.Add(ae);
            }
        }

        /// <summary>
        /// Sends one property as {name: value} in a CALL_SetProperty package, with null sent as
        /// JSON null.
        /// </summary>
        void Obj_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes made while disconnected are dropped; after reconnect, the GetAllProperties
            // reply overwrites local values with the service's.
            if (!IsConnected)
                return;
            if (ignoreSet)
                return;
            if (InterfaceType == null)
                return;
            if (!properties.Contains(e.PropertyName))
                return;

            //属性接口发生变更
            var kvalue = this.GetType().GetProperty(e.PropertyName).GetValue(sender);

            JObject sendObj = new JObject();

            if (kvalue == null)
                sendObj.Add(e.PropertyName, null);
            else
                sendObj.Add(e.PropertyName, JToken.FromObject(kvalue));
            PkgData pkgData = new PkgData(PkgName.CALL_SetProperty,
                 Guid.NewGuid().ToString(),
                 sendObj);
            string str = JsonConvert.SerializeObject(pkgData);
            Send(str);
        }

        /// <summary>
        /// Sends a change on a pushed sub-object, nested under its registered path so the service
        /// can apply it at the same place.
        /// </summary>
        void Sub_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
            if (!IsConnected)
                return;
            if (ignoreSet)
                return;
            if (!subProperties.ContainsKey(sender))
                return;

            // The property is looked up on the sender's runtime type; a name it does not expose
            // publicly is ignored.
            Type type = sender.GetType();
            PropertyInfo propertyInfo = type.GetProperty(e.PropertyName);
            if (propertyInfo == null)
                return;
            if (propertyInfo.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                return;
            string parentPath = subProperties[sender];
            string[] parentNames = parentPath.Split(new char[] { '.' });
            if (parentNames.Count() == 0)
                return;
            var kvalue = propertyInfo.GetValue(sender);
          
        
            JObject sendObj = new JObject();

            if (kvalue == null)
                sendObj.Add(propertyInfo.Name, null);
            else
                sendObj.Add(propertyInfo.Name, JToken.FromObject(kvalue));

            // Wraps from the innermost name outward: path "Motor.Axis" with Speed = 3 gives
            // {"Axis":{"Speed":3}}, then {"Motor":{"Axis":{"Speed":3}}}, and tmp ends as the
            // outermost object.
            JObject tmp = null;
            for (int i = 0; i < parentNames.Count(); i++)
            {
                int idx = parentNames.Count() - 1 - i;
                tmp = new JObject();
                tmp.Add(parentNames[idx], sendObj);
                sendObj = tmp;

            }

            PkgData pkgData = new PkgData(PkgName.CALL_SetProperty,
                 Guid.NewGuid().ToString(),
                 tmp);
            string str = JsonConvert.SerializeObject(pkgData);
            Send(str);
        }

        /// <summary>
        /// Runs shortly after each connection opens, including after every reconnect, and asks for
        /// the full state, which OnMessage merges under CALL_GetAllProperties.
        /// </summary>
        protected override void OnOpen()
        {
            PkgData pkgData = new PkgData(
                 PkgName.CALL_GetAllProperties,
                 Guid.NewGuid().ToString(),
                 null);
            string str = JsonConvert.SerializeObject(pkgData);
            Send(str);
        }
        /// <summary>
        /// Dispatches on the package name; Enum.Parse throws for a name not in PkgName, and a name
        /// with no case here is ignored.
        /// </summary>
        protected override void OnMessage(string msg)
        {
            PkgData pkgData = JsonConvert.DeserializeObject<PkgData>(msg);
            object enumO = Enum.Parse(typeof(PkgName), pkgData.name);
            switch (enumO)
            {
                case PkgName.PUSH_PropertyChanged:
                    {
                        // The JSON is merged into this existing client, so properties absent from
                        // the payload keep their current values.
                        ignoreSet = true;
                        string jsonStr = pkgData.data.ToString();
                        JsonConvert.PopulateObject(jsonStr, this);
                        ignoreSet = false;
                        break;
                    }
                case PkgName.PUSH_Event:
                    {
                        if (InterfaceType == null)
                            return;
                        var rData = pkgData.data.ToObject<ReflectData>();
                        var info = anyEvents.Find(ae =>
                        {
                            return ae.name == rData.name;
                        });
                        if (info == null)
                            return;
                        // The trigger is a public method on the concrete client taking one
                        // argument; the pushed data is first converted to the EventArgsType from
                        // [Push].
                        MethodInfo methodInfo = this.GetType().GetMethod(info.triggerName);
                        object arg = rData.data.ToObject(info.retType);
                        methodInfo.Invoke(this, new object[] { arg });
                        break;
                    }

                case PkgName.CALL_GetAllProperties:
                    {
                        ignoreSet = true;
                        string jsonStr = pkgData.data.ToString();
                        JsonConvert.PopulateObject(jsonStr, this);
                        ignoreSet = false;
                        break;
                    }
                case PkgName.CALL_MethodInvoke:
                    {

                        if (InterfaceType == null)
                            return;
                        // The reply carries the method name, used to find the reply type, and the
                        // request's guid, used to find the pending callback.
                        var reponse = pkgData.data.ToObject<ReflectData>();
                        var anyCall = anyCalls.Find(ac =>
                        {
                            return ac.name == reponse.name;
                        });
                        if (anyCall == null)
                        {
                            throw new Exception(reponse.name + " 异常！！！应该有[Call]注明返回的类型");
                        }
                        var retD = reponse.data.ToObject(anyCall.retType);
                        var anyMethodInvoke = anyMethodInvokes.Find(ami =>
                        {
                            return ami.guid == pkgData.guid;
                        });
                        if (anyMethodInvoke == null)
                        {
                            throw new Exception(reponse.name + " 异常！！！应该有回调");
                        }
                        // Call(name) and Call(name, params) register a null delegate: their reply
                        // only removes the entry.
                        anyMethodInvoke.asyncDelegate?.Invoke(anyMethodInvoke.asyncContext, retD);
                        anyMethodInvokes.Remove(anyMethodInvoke);
                        break;
                    }
            }
        }

        /// <summary>
        /// Sends a CALL_MethodInvoke request under a new guid and records the callback under that
        /// guid before sending, so a fast reply still finds it. parameters, when given, must
        /// serialize to a JSON object, since JObject.FromObject throws otherwise; null sends no
        /// data.
        /// </summary>
        protected void Call(string methodName, object parameters, AsyncCBHandler asyncDelegate, object asyncContext)
        {
            ReflectData reflectData = new ReflectData()
            {
                name = methodName,
                data = parameters == null ? null : JObject.FromObject(parameters)
            };
            PkgData pkgData = new PkgData(PkgName.CALL_MethodInvoke
                , Guid.NewGuid().ToString()
                , JObject.FromObject(reflectData));

            this.anyMethodInvokes.Add(new AnyMethodInvoke()
            {
                guid = pkgData.guid,
                asyncDelegate = asyncDelegate,
                asyncContext = asyncContext
            });
            string str = JsonConvert.SerializeObject(pkgData);
            Send(str);
        }

        /// <summary>
        /// Sends without a callback: a pending entry is still added and is removed when the reply
        /// comes.
        /// </summary>
        protected void Call(string methodName, object parameters)
        {
            Call(methodName, parameters, null, null);
        }

        protected void Call(string methodName)
        {
            Call(methodName, null, null, null);
        }
    }
}
