using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Brimeto.Remoting
{
	[MarshalByRefObject]
	internal class RemotingDelegate : IRemotingDelegate, IEquatable<RemotingDelegate>
	{
		private static ConcurrentDictionary<Type, DynamicMethod> DelegateFactories { get; } = new ConcurrentDictionary<Type, DynamicMethod>();
		private static ConcurrentDictionary<Type, int[]> ByRefParameterIndexArrays { get; } = new ConcurrentDictionary<Type, int[]>();

		private static MethodInfo DynamicInvokeMethod { get; } = GetDynamicInvokeMethod();
		private static Func<Type, DynamicMethod> CreateDelegateFactoryFunc { get; } = CreateDelegateFactory;
		private static Func<Type, int[]> GetByRefParameterIndexesFunc { get; } = GetByRefParameterIndexes;

		public RemotingDelegate(Delegate callback)
		{
			Type type = callback.GetType();
			ByRefParameterIndexes = ByRefParameterIndexArrays.GetOrAdd(type, GetByRefParameterIndexesFunc);
			Callback = callback;
		}

		public int[] ByRefParameterIndexes { get; }

		public Delegate Callback { get; }

		public static T CreateProxyDelegate<T>(IRemotingDelegate instance)
			where T : Delegate
		{
			return (T)CreateProxyDelegate(typeof(T), instance);
		}

		public static Delegate CreateProxyDelegate(Type delegateType, IRemotingDelegate instance)
		{
			MethodInfo factory = (MethodInfo)DelegateFactories.GetOrAdd(
				delegateType,
				CreateDelegateFactoryFunc);

			return factory.CreateDelegate(delegateType, instance);
		}

		public override int GetHashCode() => Callback?.GetHashCode() ?? 0;

		public override bool Equals(object obj) => Equals(obj as RemotingDelegate);

		public bool Equals(RemotingDelegate other) =>
			ReferenceEquals(this, other) || (other is not null && (Callback == other.Callback));

		public object DynamicInvoke(object[] args) => Callback.DynamicInvoke(args);

		private static DynamicMethod CreateDelegateFactory(Type delegateType)
		{
			MethodInfo virtualMethod = delegateType.GetMethod("Invoke");
			ParameterInfo[] parameters = virtualMethod.GetParameters();

			// Parameters of the generate method: Self (delegate) + original delegate's  parameters
			var paramTypes = new Type[parameters.Length + 1];
			paramTypes[0] = typeof(IRemotingDelegate);

			for (int i = 0; i < parameters.Length; i++)
			{
				paramTypes[i + 1] = parameters[i].ParameterType;
			}

			DynamicMethod method = new("DynamicInvoke",
				virtualMethod.ReturnType,
				paramTypes,
				typeof(RemotingDelegate));

			ILGenerator il = method.GetILGenerator();

			var args = il.DeclareLocal(typeof(object[]));
			var ret = il.DeclareLocal(typeof(object));

			// args = new object[] {...};
			PrepareArgs(il, args, parameters);

			// result = DynamicInvoke(args)
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldloc, args);
			il.Emit(OpCodes.Callvirt, DynamicInvokeMethod);
			il.Emit(OpCodes.Stloc, ret);

			// Copy back all ref and out parameters from object array to actual arguments.
			// Order doesn't matter because all by-ref parameters are separate real parameters.
			AssignRefAndOutParameters(il, args, parameters);

			// return (T)result
			il.Emit(OpCodes.Ldloc, ret);
			EmitConversionFromObject(il, virtualMethod.ReturnType);

			il.Emit(OpCodes.Ret);

			return method;
		}

		private static void PrepareArgs(ILGenerator il, LocalBuilder args, ParameterInfo[] parameters)
		{
			// object[] args = new object[#]
			il.Emit(OpCodes.Ldc_I4, parameters.Length);
			il.Emit(OpCodes.Newarr, typeof(object));

			for (int i = 0; i < parameters.Length; i++)
			{
				Type intendedType = parameters[i].ParameterType;
				bool isByRef = intendedType.IsByRef;

				Type actualType = isByRef ? intendedType.GetElementType() : intendedType;

				il.Emit(OpCodes.Dup);  // Stack = Dup(args) + Rest
				il.Emit(OpCodes.Ldc_I4, i);  // Stack = i + Dup(args) + ...
				il.Emit(OpCodes.Ldarg, i + 1);  // First argument is "this" - "arg(0)" is the delegate instance.

				if (isByRef && actualType.IsValueType)
				{
					il.Emit(OpCodes.Ldobj, actualType);
				}

				if (isByRef && !actualType.IsValueType)
				{
					il.Emit(OpCodes.Ldind_Ref);  // Load object referenced by the pointer on the top of the stack.
				}

				if (actualType.IsValueType)
				{
					il.Emit(OpCodes.Box, actualType);
				}

				il.Emit(OpCodes.Stelem_Ref); // Store object (on top of the stack) in the array of objects. Index is the next from the top of stack, and array is after that.
			}

			il.Emit(OpCodes.Stloc, args);
		}

		private static void AssignRefAndOutParameters(ILGenerator il, LocalBuilder args, ParameterInfo[] parameters)
		{
			for (int i = 0; i < parameters.Length; i++)
			{
				Type parameterType = parameters[i].ParameterType;

				if (parameterType.IsByRef)
				{
					Type actualType = parameterType.GetElementType();

					il.Emit(OpCodes.Ldarg, i + 1);
					il.Emit(OpCodes.Ldloc, args);
					il.Emit(OpCodes.Ldc_I4, i);
					il.Emit(OpCodes.Ldelem_Ref); // Read i-th object from the array.
					EmitConversionFromObject(il, actualType);

					if (actualType.IsValueType)
					{
						il.Emit(OpCodes.Stobj, actualType);
					}
					else
					{
						il.Emit(OpCodes.Stind_Ref);
					}
				}
			}
		}

		private static void EmitConversionFromObject(ILGenerator il, Type targetType)
		{
			if (targetType == typeof(void))
			{
				il.Emit(OpCodes.Pop);  // Just pop - return type is void, i.e. method doesn't return any value, i.e. Action delegate is void.
				return;
			}

			OpCode convOpCode = targetType.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass;
			il.Emit(convOpCode, targetType);
		}

		private static MethodInfo GetDynamicInvokeMethod() =>
			typeof(IRemotingDelegate).GetMethod(
				nameof(DynamicInvoke),
				BindingFlags.Public | BindingFlags.Instance);

		// Using ByRefParameterIndexes, server can serialize only ref/out arguments,
		// whereas client can deserialize only those arguments. Big win for string parameters.
		private static int[] GetByRefParameterIndexes(Type delegateType)
		{
			ParameterInfo[] parameters = delegateType
				.GetMethod("Invoke")
				.GetParameters();

			List<int> indexList = null;

			for (int i = 0; i < parameters.Length; i++)
			{
				if (parameters[i].ParameterType.IsByRef)
				{
					if (indexList == null)
					{
						indexList = new List<int>(parameters.Length - i);
					}

					indexList.Add(i);
				}
			}

			return indexList?.ToArray() ?? Array.Empty<int>();
		}
	}
}
