/*
 * Collects classes marked with InjectionServiceAttribute into one shared static list, either by
 * scanning the DLLs in a folder or one type at a time, and then builds a single Autofac container
 * from that list for static resolution. Every registration must happen before AutofacBuild,
 * because types added later only reach the container after another build. Each type is exposed as
 * itself, as all of its interfaces, and under its class name for each interface, so
 * Resolve<IFoo>("OrderService") can pick one implementation out of several.
 */
using Autofac;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Cyrera.Core
{
    /// <summary>
    /// 自动注入：注册标记了 InjectionService 的类，按接口和类名解析
    /// </summary>
    public class AutoFacManager
    {
        private static readonly List<Type> _types = new List<Type>();
        private static IContainer _container;

        /// <summary>
        /// 加载文件夹中的全部dll（含支付通道插件），注册其中的注入类
        /// </summary>
        public static void RegisterAssembly(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                Assembly assembly;
                try
                {
                    var name = AssemblyName.GetAssemblyName(file);
                    // Reuses an assembly already loaded under the same simple name, so its types
                    // are the same Type objects other code uses. Otherwise it loads by name, and
                    // if that fails it loads from the file path. A file that neither way can load,
                    // such as a native DLL, is skipped.
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == name.Name)
                        ?? Assembly.Load(name);
                }
                catch (Exception)
                {
                    try { assembly = Assembly.LoadFrom(file); } catch (Exception) { continue; }
                }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray(); }
                foreach (var type in types.Where(x => x.IsClass && !x.IsAbstract && x.GetCustomAttribute<InjectionServiceAttribute>() != null))
                    register(type);
            }
        }

        public static void RegisterType<T>()
        {
            register(typeof(T));
        }

        public static void AutofacBuild()
        {
            var builder = new ContainerBuilder();
            lock (_types)
            {
                foreach (var type in _types)
                {
                    var registration = builder.RegisterType(type).AsSelf().AsImplementedInterfaces();
                    // The class-name key tells apart several implementations of one interface. For
                    // an unnamed Resolve, Autofac returns the last one registered.
                    foreach (var face in type.GetInterfaces())
                        registration.Named(type.Name, face);
                    // A type added by RegisterType<T> without the attribute gets null here and
                    // gets a new instance on every resolve.
                    if (type.GetCustomAttribute<InjectionServiceAttribute>()?.Lifetime == ServiceLifetime.Singleton)
                        registration.SingleInstance();
                }
            }
            _container = builder.Build();
        }

        public static T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        /// <summary>
        /// 按类名解析，未注册时返回null
        /// </summary>
        public static T Resolve<T>(string name) where T : class
        {
            return _container.ResolveOptionalNamed<T>(name);
        }

        private static void register(Type type)
        {
            lock (_types)
            {
                // Duplicates are dropped, so scanning a folder twice registers each type once.
                if (!_types.Contains(type))
                    _types.Add(type);
            }
        }
    }
}
