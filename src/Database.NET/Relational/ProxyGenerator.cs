/*
 * Builds, once per entity class, a runtime subclass that implements IIProxy, and returns a fresh
 * instance of it bound to an IProxyManager. The subclass lives in its own dynamic assembly. Its
 * constructor runs the entity's parameterless constructor and then stores the manager and a
 * tracking array. It has explicit IIProxy properties backed by private fields, and it overrides
 * the entity's virtual navigation properties. On first read, while the backing field is null,
 * those overrides load their value through the manager; writes are reported to the manager. The
 * emitted type and the number of scalar and enum properties are cached together, so later calls
 * only instantiate.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Database.NET.Relational.Attributes;

namespace Database.NET.Relational
{
	static class ProxyGenerator
	{
		/// <summary>
		/// Types treated as plain column values. A property of one of these types is never turned
		/// into a lazy navigation property. Each property of one of these types, or of an enum
		/// type, gets one slot in the tracking array.
		/// </summary>
		public static HashSet<Type> FieldTypes { get; } = new HashSet<Type>
		{
			typeof(byte),
			typeof(byte[]),
			typeof(string),

			typeof(ushort),
			typeof(short),
			typeof(uint),
			typeof(int),
			typeof(ulong),
			typeof(long),

			typeof(float),
			typeof(DateTime),
			typeof(Guid),
			typeof(double),
			typeof(decimal),
			typeof(bool),

			typeof(byte?),
			typeof(ushort?),
			typeof(short?),
			typeof(uint?),
			typeof(int?),
			typeof(ulong?),
			typeof(long?),

			typeof(float?),
			typeof(DateTime?),
			typeof(Guid?),
			typeof(double?),
			typeof(decimal?),
			typeof(bool?)
		};

		/// <summary>
		/// Keyed by entity type, so every proxy of one entity shares a single emitted type and slot
		/// count; nothing in this class removes entries.
		/// </summary>
		static ConcurrentDictionary<Type, ProxyTypeInfo> _cachedProxyTypes = new ConcurrentDictionary<Type, ProxyTypeInfo>();

		/// <summary>
		/// Returns a new proxy for T, whose constructor receives proxyManager and a new object
		/// array with one null slot per tracked property. Only a cache miss pays for emitting the
		/// type.
		/// </summary>
		public static T EntityProxy<T>(IProxyManager proxyManager) where T : class, new()
		{
			var type = typeof(T);

			if (!_cachedProxyTypes.TryGetValue(type, out var proxyTypeInfo)) {
				// Each cache miss defines a separate in-memory dynamic assembly and module named
				// after the entity's full name.
				var assemblyName = type.FullName + "_Proxy";
				var assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(assemblyName), AssemblyBuilderAccess.Run);
				var moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName);
				// Deriving from T lets the proxy stand in wherever T is expected and override T's
				// virtual properties.
				var typeBuilder = moduleBuilder.DefineType(type.Name + "_Proxy", TypeAttributes.Public, type, new[] { typeof(IIProxy) });

				var proxyManagerField = typeBuilder.DefineField("<ProxyManager>k__BackingField", typeof(IProxyManager), FieldAttributes.Private);
				// Holds the array passed to the constructor; it is exposed only through the
				// IIProxy.TrackingFields getter.
				var trackingFieldsField = typeBuilder.DefineField("_trackingFields", typeof(object[]), FieldAttributes.Private);

				// Takes (IProxyManager, object[]). No access flag is given, so the constructor is
				// not public, which is why activation below asks for NonPublic binding.
				var constructor = typeBuilder.DefineConstructor(MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.Standard, new[] { typeof(IProxyManager), typeof(object[]) });
				var con_ilGenerator = constructor.GetILGenerator();
				con_ilGenerator.Emit(OpCodes.Ldarg_0);
				// Runs T's public parameterless constructor, which the new() constraint
				// guarantees. T's own initialisation therefore happens before the proxy fields are
				// set.
				con_ilGenerator.Emit(OpCodes.Call, type.GetConstructor(new Type[0]));
				con_ilGenerator.Emit(OpCodes.Nop);
				con_ilGenerator.Emit(OpCodes.Nop);
				con_ilGenerator.Emit(OpCodes.Ldarg_0);
				con_ilGenerator.Emit(OpCodes.Ldarg_1);
				con_ilGenerator.Emit(OpCodes.Stfld, proxyManagerField);
				con_ilGenerator.Emit(OpCodes.Ldarg_0);
				con_ilGenerator.Emit(OpCodes.Ldarg_2);
				con_ilGenerator.Emit(OpCodes.Stfld, trackingFieldsField);
				con_ilGenerator.Emit(OpCodes.Ret);

				// TrackingFields is implemented explicitly: a private, final, virtual new-slot
				// getter with the interface-qualified name, tied to the interface method by
				// DefineMethodOverride. Without that mapping, CreateTypeInfo would reject the type
				// for leaving an interface member unimplemented.
				var TrackingFieldsProperty = typeBuilder.DefineProperty($"{nameof(Database)}.{nameof(NET)}.{nameof(Relational)}.{nameof(IIProxy)}.TrackingFields", PropertyAttributes.HasDefault, typeof(object[]), null);
				var TrackingFieldsGetter = typeBuilder.DefineMethod($"{nameof(Database)}.{nameof(NET)}.{nameof(Relational)}.{nameof(IIProxy)}.get_TrackingFields", MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.SpecialName | MethodAttributes.Final, typeof(object[]), Type.EmptyTypes);
				var get_TrackingFields_ilGenerator = TrackingFieldsGetter.GetILGenerator();
				get_TrackingFields_ilGenerator.Emit(OpCodes.Ldarg_0);
				get_TrackingFields_ilGenerator.Emit(OpCodes.Ldfld, trackingFieldsField);
				get_TrackingFields_ilGenerator.Emit(OpCodes.Ret);
				typeBuilder.DefineMethodOverride(TrackingFieldsGetter, typeof(IIProxy).GetMethod("get_TrackingFields"));
				TrackingFieldsProperty.SetGetMethod(TrackingFieldsGetter);

				// The constructor never sets these fields, so DbHash, IsNew and IsDeleted start at
				// 0 and false.
				CreateIIProxyProperties(typeBuilder, "DbHash", typeof(Int32));
				CreateIIProxyProperties(typeBuilder, "IsNew", typeof(bool));
				CreateIIProxyProperties(typeBuilder, "IsDeleted", typeof(bool));

				// Only properties matching one of the two shapes below are overridden; every other
				// property keeps T's behaviour.
				foreach (var property in type.GetProperties()) {
					// This branch handles a single navigation property. It must be readable and
					// have a virtual getter, so the emitted get_ method overrides it. Its type
					// must be a class that is neither IEnumerable nor a listed field type, and it
					// must carry RelationshipAttribute. For example, a virtual Customer Owner with
					// the attribute qualifies, while string Name does not.
					if (property.CanRead && property.GetGetMethod().IsVirtual && property.PropertyType.IsClass && !typeof(IEnumerable).IsAssignableFrom(property.PropertyType) &&
						!FieldTypes.Contains(property.PropertyType) &&
						property.GetCustomAttribute<RelationshipAttribute>() != null) {
						// Null in this field means the value has not been loaded yet.
						var backingField = typeBuilder.DefineField("_" + property.Name, property.PropertyType, FieldAttributes.Private);
						var propertyBuilder = typeBuilder.DefineProperty(property.Name, PropertyAttributes.HasDefault, property.PropertyType, null);

						GenerationNavigationPropertyGet(
							property, typeBuilder, proxyManagerField, propertyBuilder, backingField);

						if (property.CanWrite) {
							GenerationNavigationPropertySet(
								property, typeBuilder, proxyManagerField, propertyBuilder, backingField);
						}
					} else if (property.CanRead && property.GetGetMethod().IsVirtual && property.GetCustomAttribute<NavigationCollectionAttribute>() != null &&
						property.PropertyType.GetGenericTypeDefinition() == typeof(NavigationCollection<>)) {
						// Reached for a readable virtual property marked with
						// NavigationCollectionAttribute whose type is a NavigationCollection<T>.
						var backingField = typeBuilder.DefineField("_" + property.Name, property.PropertyType, FieldAttributes.Private);
						var propertyBuilder = typeBuilder.DefineProperty(property.Name, PropertyAttributes.HasDefault, property.PropertyType, null);

						GenerationNavigationCollectionPropertyGet(
							property, typeBuilder, proxyManagerField, propertyBuilder, backingField);

						// An existing setter is replaced with one that throws, so the collection
						// can only be reached through the getter.
						if (property.CanWrite) {
							GenerationNavigationCollectionPropertySet(property, typeBuilder, propertyBuilder);
						}
					}
				}

				// Counts one tracking slot per scalar or enum public property, virtual or not. For
				// example, int Id, string Name, an enum Status and a navigation Owner give 3.
				// Nullable enums are not counted, because Nullable<T> is not an enum and is not in
				// FieldTypes.
				var propertyCount = type.GetProperties().Where(t => FieldTypes.Contains(t.PropertyType) || t.PropertyType.IsEnum).Count();

				// CreateTypeInfo completes the type; the builder cannot be changed afterwards.
				proxyTypeInfo = new ProxyTypeInfo {
					Type = typeBuilder.CreateTypeInfo(),
					PropertyCount = propertyCount
				};

				// two threads that built the same type both take the first one cached
				proxyTypeInfo = _cachedProxyTypes.GetOrAdd(type, proxyTypeInfo);
			}

			// A new tracking array is made for every instance, so proxies never share tracking
			// slots.
			return Activator.CreateInstance(proxyTypeInfo.Type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { proxyManager, new object[proxyTypeInfo.PropertyCount] }, null) as T;
		}

		/// <summary>
		/// Emits an explicit read-write implementation of IIProxy.{name} over a private
		/// _proxy{name} field. Both get_{name} and set_{name} are looked up on IIProxy, so the
		/// interface must declare both accessors with the given type for DefineMethodOverride to
		/// succeed.
		/// </summary>
		private static void CreateIIProxyProperties(TypeBuilder typeBuilder, string name, Type type)
		{
			var backingField = typeBuilder.DefineField($"_proxy{name}", type, FieldAttributes.Private);
			var proxyProperty = typeBuilder.DefineProperty($"{nameof(Database)}.{nameof(NET)}.{nameof(Relational)}.{nameof(IIProxy)}.{name}", PropertyAttributes.HasDefault, type, null);
			var getter = typeBuilder.DefineMethod($"{nameof(Database)}.{nameof(NET)}.{nameof(Relational)}.{nameof(IIProxy)}.get_{name}", MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.SpecialName | MethodAttributes.Final, type, Type.EmptyTypes);
			var getterIl = getter.GetILGenerator();
			getterIl.Emit(OpCodes.Ldarg_0);
			getterIl.Emit(OpCodes.Ldfld, backingField);
			getterIl.Emit(OpCodes.Ret);
			typeBuilder.DefineMethodOverride(getter, typeof(IIProxy).GetMethod($"get_{name}"));
			proxyProperty.SetGetMethod(getter);

			var setter = typeBuilder.DefineMethod($"{nameof(Database)}.{nameof(NET)}.{nameof(Relational)}.{nameof(IIProxy)}.set_{name}", MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.SpecialName | MethodAttributes.Final, null, new[] { type });
			var setterIl = setter.GetILGenerator();
			setterIl.Emit(OpCodes.Ldarg_0);
			setterIl.Emit(OpCodes.Ldarg_1);
			setterIl.Emit(OpCodes.Stfld, backingField);
			setterIl.Emit(OpCodes.Ret);
			typeBuilder.DefineMethodOverride(setter, typeof(IIProxy).GetMethod($"set_{name}"));
			proxyProperty.SetSetMethod(setter);
		}

		/// <summary>
		/// Emits a public virtual set_{Name}. It first calls manager.SetNavigationObject with the
		/// proxy, the new value and the property name, then stores the value in the backing field.
		/// Because the getter returns that field, a later read skips loading. Assigning null clears
		/// the field, so the next read loads through the manager again.
		/// </summary>
		private static void GenerationNavigationPropertySet(PropertyInfo propertyInfo, TypeBuilder typeBuilder, FieldBuilder proxyManagerField, PropertyBuilder propertyBuilder, FieldBuilder backingField)
		{
			var setMethod = typeBuilder.DefineMethod("set_" + propertyInfo.Name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual, null, new Type[] { propertyInfo.PropertyType });

			var generator = setMethod.GetILGenerator();
			generator.Emit(OpCodes.Nop);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldfld, proxyManagerField);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldarg_1);
			generator.Emit(OpCodes.Ldstr, propertyInfo.Name);
			generator.Emit(OpCodes.Callvirt, typeof(IProxyManager).GetMethod("SetNavigationObject", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public));
			generator.Emit(OpCodes.Nop);

			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldarg_1);
			generator.Emit(OpCodes.Stfld, backingField);
			generator.Emit(OpCodes.Ret);

			propertyBuilder.SetSetMethod(setMethod);
		}

		/// <summary>
		/// Emits get_{Name} as a lazy load. If the backing field is null, it calls
		/// manager.GetNavigationObject(this, name), casts the result to the property type and
		/// caches it; it then returns the field. If the manager returns null the field stays null,
		/// so every read asks again. A result of another type makes castclass throw
		/// InvalidCastException.
		/// </summary>
		private static void GenerationNavigationPropertyGet(PropertyInfo propertyInfo, TypeBuilder typeBuilder, FieldBuilder proxyManagerField, PropertyBuilder propertyBuilder, FieldBuilder backingField)
		{
			var getMethod = typeBuilder.DefineMethod("get_" + propertyInfo.Name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual, propertyInfo.PropertyType, Type.EmptyTypes);

			var generator = getMethod.GetILGenerator();
			// Local 0 holds the null test, local 1 the value to return.
			generator.DeclareLocal(typeof(bool));
			generator.DeclareLocal(propertyInfo.PropertyType);

			var fieldLoadedLabel = generator.DefineLabel();
			var returnLabel = generator.DefineLabel();

			generator.Emit(OpCodes.Nop);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldfld, backingField);
			generator.Emit(OpCodes.Ldnull);
			generator.Emit(OpCodes.Ceq);
			generator.Emit(OpCodes.Stloc_0);
			generator.Emit(OpCodes.Ldloc_0);
			// A comparison result of 0 means the field already holds an object, so the load is
			// skipped.
			generator.Emit(OpCodes.Brfalse_S, fieldLoadedLabel);

			generator.Emit(OpCodes.Nop);
			// This is pushed twice: the first copy is the target of the final stfld, the second
			// loads the manager field.
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldfld, proxyManagerField);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldstr, propertyInfo.Name);
			generator.Emit(OpCodes.Callvirt, typeof(IProxyManager).GetMethod("GetNavigationObject", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public));
			generator.Emit(OpCodes.Castclass, propertyInfo.PropertyType);
			generator.Emit(OpCodes.Stfld, backingField);
			generator.Emit(OpCodes.Nop);

			generator.MarkLabel(fieldLoadedLabel);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldfld, backingField);
			generator.Emit(OpCodes.Stloc_1);
			generator.Emit(OpCodes.Br_S, returnLabel);

			generator.MarkLabel(returnLabel);
			generator.Emit(OpCodes.Ldloc_1);
			generator.Emit(OpCodes.Ret);

			propertyBuilder.SetGetMethod(getMethod);
		}

		/// <summary>
		/// Follows the same lazy pattern as the single navigation getter but calls
		/// GetNavigationCollection&lt;TElement&gt;, where TElement is the property's
		/// NavigationCollection type argument. For example, NavigationCollection&lt;Order&gt; calls
		/// GetNavigationCollection&lt;Order&gt;. No cast is emitted, so the call's result is stored
		/// as is.
		/// </summary>
		private static void GenerationNavigationCollectionPropertyGet(PropertyInfo propertyInfo, TypeBuilder typeBuilder, FieldBuilder proxyManagerField, PropertyBuilder propertyBuilder, FieldBuilder backingField)
		{
			var getMethod = typeBuilder.DefineMethod("get_" + propertyInfo.Name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual, propertyInfo.PropertyType, Type.EmptyTypes);

			var generator = getMethod.GetILGenerator();
			generator.DeclareLocal(typeof(bool));
			generator.DeclareLocal(propertyInfo.PropertyType);

			var fieldLoadedLabel = generator.DefineLabel();
			var returnLabel = generator.DefineLabel();

			generator.Emit(OpCodes.Nop);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldfld, backingField);
			generator.Emit(OpCodes.Ldnull);
			generator.Emit(OpCodes.Ceq);
			generator.Emit(OpCodes.Stloc_0);
			generator.Emit(OpCodes.Ldloc_0);
			generator.Emit(OpCodes.Brfalse_S, fieldLoadedLabel);

			generator.Emit(OpCodes.Nop);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldfld, proxyManagerField);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldstr, propertyInfo.Name);
			var get_navigationCollectionMethod = typeof(IProxyManager).GetMethod("GetNavigationCollection", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).MakeGenericMethod(propertyInfo.PropertyType.GetGenericArguments()[0]);
			generator.Emit(OpCodes.Callvirt, get_navigationCollectionMethod);
			generator.Emit(OpCodes.Stfld, backingField);
			generator.Emit(OpCodes.Nop);

			generator.MarkLabel(fieldLoadedLabel);
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldfld, backingField);
			generator.Emit(OpCodes.Stloc_1);
			generator.Emit(OpCodes.Br_S, returnLabel);

			generator.MarkLabel(returnLabel);
			generator.Emit(OpCodes.Ldloc_1);
			generator.Emit(OpCodes.Ret);

			propertyBuilder.SetGetMethod(getMethod);
		}

		/// <summary>
		/// Emits a set_{Name} whose only action is to throw System.Exception with a fixed message;
		/// the value argument is never read.
		/// </summary>
		private static void GenerationNavigationCollectionPropertySet(PropertyInfo propertyInfo, TypeBuilder typeBuilder, PropertyBuilder propertyBuilder)
		{
			var exceptionConstructor = typeof(Exception).GetConstructor(new Type[] { typeof(string) });
			var setMethod = typeBuilder.DefineMethod("set_" + propertyInfo.Name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual, null, new Type[] { propertyInfo.PropertyType });

			var generator = setMethod.GetILGenerator();
			generator.Emit(OpCodes.Nop);
			generator.Emit(OpCodes.Ldstr, "NavigationCollection Properties cannot be set");
			generator.Emit(OpCodes.Newobj, exceptionConstructor);
			generator.Emit(OpCodes.Throw);

			propertyBuilder.SetSetMethod(setMethod);
		}

		/// <summary>
		/// Cache entry pairing the emitted proxy type with the length of the tracking array each
		/// instance gets.
		/// </summary>
		private class ProxyTypeInfo
		{
			public Type Type { get; set; }
			public int PropertyCount { get; set; }
		}
	}
}
