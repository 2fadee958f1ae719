/*
 * Converts between a settings class T and a list of key/value config rows by reflection. The
 * static Properties dictionary is built once for each T. It holds only public instance string
 * properties that have a public getter and setter and take no index, keyed by their exact-case
 * name. ToDto copies matching row values onto a new T, ToEntities emits one entity per such
 * property, and Keys exposes the same names.
 */
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;

namespace Common.Frame.Services.Frame
{
    /// <summary> 反射配置类</summary>
    public static class ConfigValues<T> where T : new()
    {
        /// <summary>转DTO(从数据库数据转换到类)</summary>
        public static T? ToDto(IEnumerable<ConfigDto> items)
        {
            object dto = new T();
            foreach (ConfigDto? item in items)
            {
                // A row is skipped if its key differs in case, names a property not in the
                // dictionary, or has a null value; that property then keeps its value from new
                // T(). If keys repeat, the later row wins: ("Title","A") then ("Title","B") gives
                // Title = "B".
                if (item.Value != null && Properties.TryGetValue(item.Key, out PropertyInfo? prop))
                    prop.SetValue(dto, item.Value);
            }
            return (T)dto;
        }
        /// <summary> 转实体集合</summary>
        public static List<ConfigEntity> ToEntities(T dto)
        => [.. Properties.Values.Select(prop => new ConfigEntity
        {
            Key = prop.Name,
            Value = (string?)prop.GetValue(dto)
        })];

        /// <summary>属性字典</summary>
        static readonly Dictionary<string, PropertyInfo> Properties = typeof(T)
         .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(prop => prop.PropertyType == typeof(string) &&
               prop.GetIndexParameters().Length == 0 &&
               prop.GetMethod?.IsPublic == true &&
               prop.SetMethod?.IsPublic == true)
        .ToDictionary(prop => prop.Name, StringComparer.Ordinal);
        /// <summary>属性键名集合</summary>
        public static IReadOnlyList<string> Keys { get; } = [.. Properties.Keys];
    }
}
