/*
 * Declares attributes that mark classes, structs, interfaces, methods and properties for
 * JavaScript binding; each one only stores the values given where it is applied.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
class JsBindObject : Attribute
{
    public string JsName { get; set; }
}

[AttributeUsage(AttributeTargets.Class
                | AttributeTargets.Struct
                | AttributeTargets.Interface)]
class JsBindInterface : Attribute
{
}

[AttributeUsage(AttributeTargets.Class
                | AttributeTargets.Struct)]
class JsDeclObject : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
class JsBindMethod : Attribute
{
    public string JsName { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
class JsBindProperty : Attribute
{
    public string JsName { get; set; }
    /// <summary>
    /// Unless set where the attribute is applied, Optional is false and Default is null.
    /// </summary>
    public bool Optional { get; set; }
    public string Default { get; set; }
}
