/*
 * Describes one named setting: its type, a description and an optional current value, all of them
 * mutable.
 */
using System;

public class SettingDescriptor
{
    private string _name;
    private Type _type;
    private string _description;
    private object _value;

    public SettingDescriptor(string name, Type type, string description, object value = null)
    {
        Name = name;
        Type = type;
        Description = description;
        // Value defaults to null and is not checked against Type, so callers must keep the two
        // consistent.
        Value = value;
    }

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public Type Type
    {
        get { return _type; }
        set { _type = value; }
    }

    public string Description
    {
        get { return _description; }
        set { _description = value; }
    }

    public object Value
    {
        get { return _value; }
        set { _value = value; }
    }
}
