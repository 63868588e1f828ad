/*
 * Sorts a service's classes into four lists (managers, engines, accessors and utilities), each
 * starting empty; the constructor adds nothing else.
 */
namespace Contracts.Domain.Logic.CodeSystemContext
{
    public class ServiceArchitecture
    {
        public List<Manager> Managers { get; set; } = new List<Manager>();
        public List<Engine> Engines { get; set; } = new List<Engine>();
        public List<Accessor> Accessors { get; set; } = new List<Accessor>();
        public List<Utility> Utilities { get; set; } = new List<Utility>();

        public ServiceArchitecture()
        {
            
        }
    }
}
