using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DynamicModel.Idm.Json;

/// <summary>JSON (de)serialization of model objects; interfaces are created through the factory.</summary>
public static class FactoryJsonExtensions
{
    /// <summary>
    /// Weak keys let a factory be collected along with its cached settings. Each factory reuses one
    /// contract resolver and that resolver's contract cache.
    /// </summary>
    private static readonly ConditionalWeakTable<IFactory, JsonSerializerSettings> SettingsByFactory = new();

    public static T DeserializeFromJson<T>(this IFactory factory, string json)
    {
        return JsonConvert.DeserializeObject<T>(json, GetSettings(factory))!;
    }

    public static string SerializeToJson(this IFactory factory, object? value)
    {
        return JsonConvert.SerializeObject(value, GetSettings(factory));
    }

    private static JsonSerializerSettings GetSettings(IFactory factory)
    {
        return SettingsByFactory.GetValue(factory,
            f => new JsonSerializerSettings { ContractResolver = new FactoryContractResolver(f) });
    }

    private sealed class FactoryContractResolver(IFactory factory) : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            // A factory that cannot resolve types falls back to plain Json.NET contracts for every
            // type.
            var implementationType = (factory as IImplementationTypeResolver)?.GetImplementationType(objectType);
            if (implementationType == null || implementationType == objectType)
            {
                return base.CreateContract(objectType);
            }
            // The members come from the implementation type, but new objects are still created
            // through the factory for the requested interface.
            var contract = base.CreateContract(implementationType);
            contract.DefaultCreator = () => factory.Create(objectType);
            return contract;
        }
    }
}
