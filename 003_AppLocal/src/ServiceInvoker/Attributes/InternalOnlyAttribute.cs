namespace App.ServiceInvoker.Attributes;

/// <summary>The method is called only from inside the program; it has no route (404).</summary>
[AttributeUsage(AttributeTargets.Method)]
public class InternalOnlyAttribute : Attribute
{
}
