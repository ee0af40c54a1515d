/*
 * Converts enum values to and from text through DescriptionAttribute, falling back to member
 * names. A value written with ObtenerDescripcion reads back with ParsearDesdeDescripcion, because
 * the parser matches both descriptions and names case-insensitively.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace GalneRen.Nucleo.Dominio.Enumeraciones;

public static class EnumExtensiones
{
    public static string ObtenerDescripcion(this Enum valor)
    {
        var fieldInfo = valor.GetType().GetField(valor.ToString());
        // The field lookup fails when the value has no declared member of its own, such as a cast
        // from an undeclared number. The lowercased ToString text is used instead.
        if (fieldInfo == null) return valor.ToString().ToLower();

        var attributes = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>();
        // Without the attribute the lowercased member name is returned, so Pendiente becomes
        // "pendiente".
        return attributes.FirstOrDefault()?.Description ?? valor.ToString().ToLower();
    }

    public static T ParsearDesdeDescripcion<T>(this string descripcion, T valorPorDefecto = default) where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(descripcion)) return valorPorDefecto;

        var fields = typeof(T).GetFields();
        foreach (var field in fields)
        {
            var attrs = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
            // Within each field the description is tested before the name, and the first field
            // that matches in declaration order wins.
            if (attrs != null && string.Equals(attrs.Description, descripcion, StringComparison.OrdinalIgnoreCase))
            {
                return (T)field.GetValue(null)!;
            }
            // Comparar directo con el nombre del miembro también por conveniencia
            if (string.Equals(field.Name, descripcion, StringComparison.OrdinalIgnoreCase))
            {
                return (T)field.GetValue(null)!;
            }
        }
        // Blank or unmatched text yields valorPorDefecto, which is the zero value of T unless the
        // caller passes one.
        return valorPorDefecto;
    }
}
