/*
 * Runs a small book shop over a database context and the ASP.NET session. Browsing actions look up
 * Books by id, category or name. The cart lives in Session["val"] as a list of books, and its
 * running total sits in Session["sum"] behind the sum property. verify sets Session["valid"] to
 * "yes" for the configured admin or to "ok" for a stored user. upload, uploadImage, editBook,
 * Restore and deleteBook run only when it is "yes", and logout clears all three session values.
 */
using Ninject;
using Proj.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Proj.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// The cart total reads 0 when the key is absent, so a fresh session starts at zero without
        /// any setup.
        /// </summary>
        int sum { get { return (int)(Session["sum"] ?? 0); } set { Session["sum"] = value; } }
        /// <summary>
        /// Each controller instance opens its own context, which Dispose releases.
        /// </summary>
        MyDbEntities1 cx = new MyDbEntities1();
        IUserRepository userRepository;
        /// <summary>
        /// Receives the repository from the Ninject binding of IUserRepository to UserRepository.
        /// </summary>
        public HomeController(IUserRepository userRepository)
        {
            this.userRepository = userRepository;
        }
        /// <summary>
        /// Stores the posted user through the repository, then returns to index.
        /// </summary>
        public ActionResult Add(User u)
        {
            userRepository.save(u);
            return RedirectToAction("index");
        }
        public ActionResult index()
        {
            // Seeds an empty cart on the first visit, so later casts of Session["val"] find a
            // list.
            if (Session["val"] == null)
            {
                Session["val"] = new List<Book>();
            }
            // Admin sessions land on the admin view instead of the default index.
            if (Session["valid"] == ("yes"))
            {
                return View("admin");
            }
            return View();
        }
        public ViewResult category(string id)
        {
            // int.Parse throws FormatException on a non-numeric id, so the route id must be a
            // whole number such as "3".
            int ide = int.Parse(id);
            List<Book> b = cx.Books.Where(x => x.Category_Cid == ide).ToList();
            return View(b);
        }
        public ViewResult category1(string id)
        {
            int ide = int.Parse(id);
            List<Book> b = cx.Books.Where(x => x.Category_Cid == ide).ToList();
            return View(b);
        }
        public ActionResult index2()
        {
            return View();
        }
        public ActionResult Buy(string id)
        {
            int ide = int.Parse(id);

            // First throws when no book has this Bid, so an unknown id fails the request instead
            // of rendering an empty view.
            Book b = cx.Books.Where(x => x.Bid == ide).First();
            return View(b);
        }
        public ActionResult Cart(string id)
        {
            int ida = int.Parse(id);

            Book b = cx.Books.Find(ida);

            // Falls back to a new list when the session has none, then writes the list back so the
            // first add is stored.
            List<Book> cart = (List<Book>)Session["val"] ?? new List<Book>();
            cart.Add(b);
            Session["val"] = cart;
            // Adds the book's price to the running total. For example, a total of 30 plus a book
            // priced 15 gives 45.
            sum = sum + b.Price;
            return View("index");

        }

        public JsonResult getItem()
        {
            // Matches the name exactly against the "id" request value. The JSON is false when
            // nothing matches and otherwise holds the first matching book.
            var getitems = cx.Books.Where(x => x.Name.Equals(Request["id"])).ToList();
            if (getitems.Count() == 0)
            {
                return Json(false, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json(getitems.First(), JsonRequestBehavior.AllowGet);
            }


        }

        public JsonResult searchpro()
        {
            var proname = Request["model"];
            var book = cx.Books.Where(x => x.Name.Equals(proname)).FirstOrDefault();
            if (book != null)
            {
                return Json(book.Name, JsonRequestBehavior.AllowGet);
            }
            else
                return Json(false, JsonRequestBehavior.AllowGet);
        }
        public ViewResult det()
        {
            var model = Request["data"];
            // Looks the book up by the exact name in "data" and passes its name, price and image
            // through ViewBag. First throws when no name matches.
            Book c = cx.Books.Where(x => x.Name.Equals(model)).First();
            ViewBag.name = c.Name;
            ViewBag.price = c.Price;
            ViewBag.image = c.Image;
            return View();
        }
        public ViewResult show_item()
        {
            // Echoes the request values straight to the view without any database lookup.
            ViewBag.price = Request["price"];
            ViewBag.name = Request["name"];
            ViewBag.image = Request["image"];
            return View();
        }
        public ActionResult showcart()
        {
            // With no cart in the session, the Contact view is shown instead of the cart.
            if (Session["val"] != null)
            {
                ViewBag.bill = sum;
                List<Book> cart = (List<Book>)Session["val"];
                return View(cart);
            }
            return View("Contact");
        }
        public ActionResult remove(string id)
        {
            int ida = int.Parse(id);
            List<Book> cart = (List<Book>)Session["val"] ?? new List<Book>();
            List<Book> kept = new List<Book>();
            // Drops only the first book whose Bid matches and rebuilds the total from the kept
            // items. For example, the cart [Bid 5 at 10, Bid 5 at 10, Bid 7 at 20] with id 5 keeps
            // one Bid 5 and Bid 7, for a total of 30.
            int removed = 0;
            sum = 0;
            foreach (Book b in cart)
            {
                // The removed > 0 test lets later duplicates of the same Bid stay in the cart.
                if (b.Bid != ida || removed > 0)
                {
                    kept.Add(b);
                    sum = sum + b.Price;
                }
                else
                {
                    removed++;
                }
            }
            Session["val"] = kept;
            ViewBag.bill = sum;
            return RedirectToAction("showcart");
        }
        public ActionResult checkout()
        {
            return RedirectToAction("index3");
        }
        public ActionResult subpage()
        {
            return View();
        }
        public ActionResult signup()
        {
            return View();
        }
        public ViewResult Contact()
        {
            return View();
        }
        public JsonResult check()
        {
            string name = Request["username"];
            try
            {
                // First throws when no user has this name, so the catch reports the name as
                // available (true), and a found user yields false.
                cx.Users.Where(x => x.UserName.Equals(name)).First();
                return Json(false, JsonRequestBehavior.AllowGet);

            }
            catch
            {
                return Json(true, JsonRequestBehavior.AllowGet);

            }
        }
        public ViewResult getAuthors()
        {
            // Lists only the author whose Aid is 1.
            var author = cx.Authors.Where(s => s.Aid==1).ToList();
            return View(author);
        }
        public ViewResult upload()
        {
             
                if (Session["valid"] == ("yes"))
                {
                    return View();
                }
                return View("index2");
            
        }
        private static bool IsImageFile(string fileName)
        {
            // MimeMapping decides by file extension alone. "cover.png" maps to image/png and
            // passes, while "notes.txt" maps to text/plain and fails. The prefix test ignores
            // case.
            return MimeMapping.GetMimeMapping(fileName).StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }
        public ViewResult uploadImage()
        {
            if (Session["valid"] == ("yes"))
            {
                HttpPostedFileBase file = Request.Files[0];
                // Path.GetFileName keeps only the name part of the client-supplied path, so the
                // file is stored directly under ~/images.
                string fileName = Path.GetFileName(file.FileName);
                if (!IsImageFile(fileName))
                {
                    return View("upload");
                }
                file.SaveAs(Server.MapPath("~/images/" + fileName));
                string str = Request["Author"];
                // The author's name from the form is turned into an Aid through the repository.
                int aid = userRepository.getAid(str);
                Book b = new Book();
                b.Edition = Request["Edition"];
                b.Description = Request["Description"];
                b.ISBN = Request["ISBN"];
                b.Publisher = Request["Publisher"];
                // Category and Price must parse as integers, or int.Parse throws before the book
                // row is added.
                b.Category_Cid = int.Parse(Request["Category"]);
                b.Name = Request["Name"];
                b.Image = fileName;
                b.Aid = aid;
                b.Price = int.Parse(Request["Price"]);
                cx.Books.Add(b);
                cx.SaveChanges();
                return View("index");
            }
            return View("index2");

        }
        public ViewResult search()
        {
            string val = Request["search"];
            // Prefix match on book names, so "Har" matches every book whose name starts with those
            // letters.
            List<Book> b = cx.Books.Where(x => x.Name.StartsWith(val)).ToList();
            return View(b);
        }
        public ViewResult Detail(string id)
        {
            int a = int.Parse(id);
            Book b = cx.Books.Where(x => x.Bid == a).First();
            return View(b);
        }
        public ViewResult editBook(string id)
        {
            if (Session["valid"] == ("yes"))
            {
                int a = int.Parse(id);
                Book b = cx.Books.Find(a);
                return View(b);
            }
            return View("index2");
        }
        public ActionResult Restore(int id)
        {
            if (Session["valid"] == ("yes"))
            {
                HttpPostedFileBase file = Request.Files[0];
                string fileName = Path.GetFileName(file.FileName);
                if (!IsImageFile(fileName))
                {
                    return RedirectToAction("editBook", new { id = id });
                }
                file.SaveAs(Server.MapPath("~/images/" + fileName));
                string str = Request["Author"];
                int aid = userRepository.getAid(str);
                // The old row is removed and a new Book carrying the same Bid is added, and the
                // single SaveChanges below commits both.
                Book book = cx.Books.Find(id);
                cx.Books.Remove(book);
                Book b = new Book();
                b.Bid = id;
                b.Edition = Request["Edition"];
                b.Description = Request["Description"];
                b.ISBN = Request["ISBN"];
                b.Publisher = Request["Publisher"];
                b.Category_Cid = int.Parse(Request["Category"]);
                b.Name = Request["Name"];
                b.Image = fileName;
                b.Aid = aid;
                b.Price = int.Parse(Request["Price"]);
                cx.Books.Add(b);
                cx.SaveChanges();
                return RedirectToAction("admin");
            }
            return View("index2");

        }
        public ActionResult deleteBook(string id)
        {
            if (Session["valid"] == ("yes"))
            {
                int a = int.Parse(id);
                Book b = cx.Books.Find(a);
                cx.Books.Remove(b);
                cx.SaveChanges();
                return RedirectToAction("admin");
            }
            return View("index2");
        }
        public ViewResult admin()
        {
            return View();
        }
        [ValidateInput(false)]
        public ViewResult verify()
        {
            string name = Request["UserName"];
            string passwd = Request["password"];
            // The AdminName and AdminPassword app settings are checked first. Only this path sets
            // "yes", which the editing actions require.
            if (name.Equals(ConfigurationManager.AppSettings["AdminName"]) && passwd.Equals(ConfigurationManager.AppSettings["AdminPassword"]))
            {
                Session["valid"] = "yes";
                return View("admin");
            }
            try
            {
                // A stored user with a matching name and password gets "ok", which opens the shop
                // but none of the admin actions. When First finds no match, the catch shows
                // index2.
                cx.Users.Where(x => x.UserName.Equals(name) && x.Password.Equals(passwd)).First();
                Session["valid"] = "ok";
                return View("index");

            }
            catch
            {
                return View("index2");
            }
        }
        public ViewResult index3()
        {
            return View();
        }
        public ViewResult order()
        {
            string name = Request["UserName"];
            string passwd = Request["password"];
            try
            {
                // Confirms the credentials before showing the order view. A failed match sends the
                // user back to index3.
                cx.Users.Where(x => x.UserName.Equals(name) && x.Password.Equals(passwd)).First();
                return View();

            }
            catch
            {
                return View("index3");
            }
        }
        public ActionResult logout()
        {
            // Clearing the login flag, the cart and the total ends both admin and shopper state.
            Session["valid"] = null;
            Session["val"] = null;
            sum =0;
            return RedirectToAction("index");
        }
        protected override void Dispose(bool disposing)
        {
            // The context is disposed only on explicit disposal, and the base controller then does
            // its own cleanup.
            if (disposing)
            {
                cx.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
