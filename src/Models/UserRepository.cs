/*
 * Saves users and resolves an author's Aid by name, opening a new entity context for each call and
 * disposing it afterwards.
 */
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
            using(MyDbEntities1 db=new MyDbEntities1())
            {
                db.Users.Add(u);
                db.SaveChanges();
            }
        }

        public int getAid(string name)
        {
            using (MyDbEntities1 db = new MyDbEntities1())
            {
                try
                {
                    // First throws when no author has this name, which sends control into the
                    // catch that creates one.
                    return db.Authors.First(x => x.Name.Equals(name)).Aid;
                }
                catch
                {
                    Author author = new Author();
                    author.Name = name;
                    db.Authors.Add(author);
                    db.SaveChanges();
                    // Aid is read after SaveChanges, by which point any store-generated key has
                    // been written back.
                    return author.Aid;
                }
            }
        }
    }
}
