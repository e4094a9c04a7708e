/*
 * Maps the four entity sets onto PostgreSQL tables through Entity Framework Core and sets their
 * keys and the two one-to-many links from authors and categories to books.
 */
namespace Proj.Models
{
    using System.Configuration;
    using Microsoft.EntityFrameworkCore;

    public class MyDbEntities1 : DbContext
    {
        public DbSet<Book> Books { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<Author> Authors { get; set; }
        public DbSet<Category> Categories { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Reads the connection string named after the context from the application's
            // configuration; if that entry is absent, the indexer returns null and reading
            // ConnectionString throws.
            optionsBuilder.UseNpgsql(ConfigurationManager.ConnectionStrings["MyDbEntities1"].ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Book>().HasKey(b => b.Bid);
            // The user name is the primary key, so a second user with the same name can't be
            // saved.
            modelBuilder.Entity<User>().HasKey(u => u.UserName);
            modelBuilder.Entity<Author>().HasKey(a => a.Aid);
            // WithOne() is given no navigation, so a book holds only the foreign key Aid and no
            // reference back to its author object.
            modelBuilder.Entity<Author>().HasMany(a => a.Books).WithOne().HasForeignKey(b => b.Aid);
            modelBuilder.Entity<Category>().HasKey(c => c.Cid);
            modelBuilder.Entity<Category>().HasMany(c => c.Books).WithOne().HasForeignKey(b => b.Category_Cid);
        }
    }
}
