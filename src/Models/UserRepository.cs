using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Proj.Models
{
    public class UserRepository:IUserRepository
    {
        public void save(User u)
        {
            using(MyDbEntities1 b=new MyDbEntities1())
            {
                b.Users.Add(u);
                b.SaveChanges();
            }
        }

        public int getAid(string name)
        {
            using (MyDbEntities1 b = new MyDbEntities1())
            {
                // First throws when no author matches, so reaching the catch is how a missing name
                // is handled.
                try
                {
                    int i = b.Authors.First(x => x.Name.Equals(name)).Aid;
                    return i;
                }
                catch
                {
                    Author l = new Author();
                    l.Name = name;
                    b.Authors.Add(l);
                    b.SaveChanges();
                    return l.Aid;
                }
            }
        }
    }
}
