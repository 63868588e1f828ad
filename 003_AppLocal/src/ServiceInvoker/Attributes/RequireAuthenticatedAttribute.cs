namespace App.ServiceInvoker.Attributes;

/// <summary>The handler answers 401 unless the call carries a signed-in user.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class RequireAuthenticatedAttribute : Attribute
{
}
