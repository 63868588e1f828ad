namespace App.ServiceInvoker.Interfaces;

/// <summary>Marks a class whose public methods are served at POST /api/{Manager}/{Method}.</summary>
public interface IManagerService
{
}
