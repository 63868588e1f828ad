namespace App.ServiceInvoker.Interfaces;

/// <summary>Marks a manager: its public methods are the handlers at POST /api/{Manager}/{Method}.</summary>
public interface IManagerService
{
}
