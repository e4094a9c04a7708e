/*
 * Declares saving a user and looking up an author id by name.
 */
using System.Web;

namespace Proj.Models
{
    public interface IUserRepository
    {
        void save(User u);
        int getAid(string name);        
    }
}
