using System;
using WinRT;

#pragma warning disable CS0169
#pragma warning disable CS8618
#pragma warning disable CS8625

namespace SolleTor.Keeper.SimpleApp.SolleTor_Keeper_SimpleApp_XamlTypeInfo
{
    delegate object BoxInstanceMethod(object instance);
    delegate object CreateFromStringMethod(string args);
    delegate object Activator();
    delegate void AddToCollection(object instance, object item);
    delegate void AddToDictionary(object instance, object key, object item);
    delegate object Getter(object instance);
    delegate void Setter(object instance, object value);
    delegate void StaticInitializer();
}
#pragma warning restore CS8625
#pragma warning restore CS8618
#pragma warning restore CS0169
