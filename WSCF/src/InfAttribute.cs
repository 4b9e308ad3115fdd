/*
 * Declares the three markers that Reflect_SeviceClient reads from its InterfaceType:
 * [PropertyPush] on sub-object properties whose changes are sent to the service, [Push] on events
 * the service pushes, giving the trigger method and argument type, and [Call] on methods, giving
 * the type their reply is converted into.
 */
using System;

namespace WSCF
{
    /// <summary>
    /// 当对象的状态发生改变时会向客户端推出该属性对象
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyPushAttribute: Attribute
    {
    }

    /// <summary>
    /// 这是一个对象事件。通过属性，当事件发生并推向客户端的时候。
    /// 绑定到客户端的对象会自动调用触发对象的指定的事件方法。
    /// </summary>
    [AttributeUsage(AttributeTargets.Event)]
    public class PushAttribute:Attribute
    {
        /// <summary>
        /// Left null or empty, the client calls the method named "Trigger_" plus the event name
        /// instead.
        /// </summary>
        public string TriggerName;
        public Type EventArgsType;
        /// <param name="TriggerName">触发的方法名字</param>
        /// <param name="type">返回参数类型</param>
        public PushAttribute(string TriggerName, Type type)
        {
            this.TriggerName = TriggerName;
            this.EventArgsType = type;
        }

        /// <param name="type">返回参数类型</param>
        public PushAttribute(Type type)
        {
            this.EventArgsType = type;
        }
    }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CallAttribute:Attribute
    {
        public readonly Type ReponseType;
        /// <param name="reponseType">客户端接受到调用后的返回参数类型</param>
        public CallAttribute( Type reponseType)
        {
            this.ReponseType = reponseType;
        }

    }
}
