/*
 * One validation failure: the property name and model type it concerns, the message to show, and
 * optionally the object at fault, which is null for errors about the whole session.
 */
using System;

namespace Watermark.Models
{
    public class ValidationError
    {
        public ValidationError(string propertyName, Type propertyType, string errorMessage, object targetObj = null)
        {
            PropertyName = propertyName;
            PropertyType = propertyType;
            ErrorMessage = errorMessage;
            TargetObject = targetObj;
        }

        public string PropertyName { get; set; }
        public Type PropertyType { get; set; }
        public string ErrorMessage { get; set; }
        public object TargetObject { get; set; }
    }
}
