/*
 * Drives the running bookshop over HTTP and checks its pages, forms and JSON answers, reading the
 * PostgreSQL database directly where a page can't show a value. Each test instance holds its own
 * cookie session, so tests that need the admin log in themselves. Shared books come from a
 * one-time setup that each book test awaits first. Names carry a per-run suffix, so rows left by
 * earlier runs against the same database don't match this run's checks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Npgsql;
using Xunit;

// Talks HTTP to the running shop.
public class ShopTests
{
    static readonly string Shop = Environment.GetEnvironmentVariable("SHOP_URL") ?? "http://127.0.0.1:8080/";

    /// <summary>
    /// Each instance gets its own cookie container, so it is a separate session. xUnit makes a new
    /// instance per test, so each test starts logged out with an empty cart.
    /// </summary>
    readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Shop) };

    /// <summary>
    /// The first eight hex digits of a new GUID; it is static, so every test and the shared setup
    /// in one run use the same suffix.
    /// </summary>
    static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// GetStringAsync throws on a non-success status, so an error page fails the test instead of
    /// being searched.
    /// </summary>
    Task<string> Get(string path) => client.GetStringAsync(path);

    async Task<string> Send(string path, HttpContent content)
    {
        HttpResponseMessage response = await client.PostAsync(path, content);
        // A non-2xx answer throws HttpRequestException here, so callers only ever see the body of
        // a successful response.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Fields alternate name and value, so Post(path, "a", "1") sends a=1. An odd count throws when
    /// fields[i + 1] runs past the end, and no fields send an empty form.
    /// </summary>
    Task<string> Post(string path, params string[] fields)
    {
        var form = new List<KeyValuePair<string, string>>();
        for (int i = 0; i < fields.Length; i += 2)
        {
            form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
        }
        return Send(path, new FormUrlEncodedContent(form));
    }

    // Uploads a book by the run's author, as a logged-in admin does, to uploadImage or Restore/{id}.
    Task<string> Upload(string path, string fileName, string name, int category, int price)
    {
        // The part is named "file" and carries the three bytes 1, 2, 3, which the image test later
        // reads back unchanged.
        var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", fileName } };
        foreach (var (key, value) in new[] { ("Name", name), ("Author", "Author" + Run), ("Edition", "2nd"), ("Description", "A book"),
            ("ISBN", "123"), ("Publisher", "Pub"), ("Category", category.ToString()), ("Price", price.ToString()) })
        {
            form.Add(new StringContent(value), key);
        }
        return Send(path, form);
    }

    /// <summary>
    /// Looks a book up by name through getItem and reads its Bid. For an unknown name getItem
    /// answers false, and GetProperty on that non-object root throws InvalidOperationException.
    /// </summary>
    async Task<int> Bid(string name) => JsonDocument.Parse(await Get("Home/getItem?id=" + name)).RootElement.GetProperty("Bid").GetInt32();

    static string Sql(string query, string value = "")
    {
        using var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("SHOP_DB") ?? "Host=127.0.0.1;Database=bookshop;Username=bookshop;Password=bookshop");
        connection.Open();
        using var command = new NpgsqlCommand(query, connection);
        command.Parameters.AddWithValue("p", value);
        return command.ExecuteScalar()?.ToString();
    }

    // Alpha (category 1, price 10) and Beta (category 2, price 20), both by the run's author, uploaded once.
    static readonly string Alpha = "Alpha" + Run, Beta = "Beta" + Run;
    /// <summary>
    /// Lazy runs the setup once, on its own ShopTests session. Later awaiters of books.Value share
    /// that one task, and a failed setup hands the same exception to each of them.
    /// </summary>
    static readonly Lazy<Task> books = new Lazy<Task>(async () =>
    {
        var admin = new ShopTests();
        await admin.LogInAsAdmin();
        // Two authors, the second deleted: Aid 1 stands, and the author ids have a gap.
        Sql("INSERT INTO \"Authors\" (\"Name\") VALUES (@p), (@p); DELETE FROM \"Authors\" WHERE \"Aid\" = (SELECT max(\"Aid\") FROM \"Authors\")", "Filler" + Run);
        await admin.Upload("Home/uploadImage", Alpha + ".png", Alpha, 1, 10);
        await admin.Upload("Home/uploadImage", Beta + ".png", Beta, 2, 20);
    });

    /// <summary>
    /// Logs this instance's session in as the admin account; the other admin tests rely on this
    /// cookie.
    /// </summary>
    Task<string> LogInAsAdmin() => Post("Home/verify", "UserName", "Lannerel", "password", "<admin-password>");

    [Fact]
    public async Task HomePageShowsItsLinks()
    {
        // An empty path resolves to the base address, which the default route sends to Home/index.
        string page = await Get("");
        foreach (string link in new[] { "/Home/category/1", "/Home/search", "/Home/showcart", "/Home/signup", "/Home/index2", "/Home/logout", "/Home/Contact" })
        {
            Assert.Contains(link, page);
        }
    }

    [Fact]
    public async Task SignUpSavesEachUserAndCheckTellsTakenNames()
    {
        string first = "ann" + Run, second = "ben" + Run;
        Assert.Contains("/Home/Add", await Get("Home/signup"));
        // check answers true while a name is free and false once a user with it is saved.
        Assert.Equal("true", await Get("Home/check?username=" + first));
        await Post("Home/Add", "UserName", first, "Password", "pw1");
        await Post("Home/Add", "UserName", second, "Password", "pw2");
        Assert.Equal("false", await Get("Home/check?username=" + first));
        Assert.Contains("<h1>Bookshop</h1>", await Post("Home/verify", "UserName", first, "password", "pw1"));
        Assert.Contains("<h1>Bookshop</h1>", await Post("Home/verify", "UserName", second, "password", "pw2"));
    }

    [Fact]
    public async Task AdminLogInShowsAdminPageUntilLogOut()
    {
        // Before any log-in, index2 shows the log-in form that posts to verify.
        Assert.Contains("/Home/verify", await Get("Home/index2"));
        Assert.Contains("/Home/upload", await LogInAsAdmin());
        Assert.Contains("<h1>Admin</h1>", await Get("Home/index"));
        Assert.Contains("/Home/category1/1", await Get("Home/admin"));
        // After logout the same session falls back to the shop's page on index.
        await Get("Home/logout");
        Assert.Contains("<h1>Bookshop</h1>", await Get("Home/index"));
    }

    [Fact]
    public async Task WrongOrEmptyLogInShowsLogInAgain()
    {
        await Post("Home/Add", "UserName", "cy" + Run, "Password", "right");
        Assert.Contains("<h1>Log in</h1>", await Post("Home/verify", "UserName", "cy" + Run, "password", "wrong"));
        Assert.Contains("<h1>Log in</h1>", await Post("Home/verify", "UserName", "Lannerel", "password", "wrong"));
        Assert.Contains("<h1>Log in</h1>", await Post("Home/verify", "UserName", "", "password", ""));
    }

    [Fact]
    public async Task UploadSavesBooksWithTheirImageAndTheirAuthorsAid()
    {
        // The setup logged in on a different session, so this test logs in again after awaiting
        // it.
        await books.Value;
        await LogInAsAdmin();
        Assert.Contains("/Home/uploadImage", await Get("Home/upload"));
        Assert.Contains(Alpha + " 10", await Get("Home/category1/1"));
        Assert.Contains(Beta + " 20", await Get("Home/category1/2"));
        Assert.Equal(new byte[] { 1, 2, 3 }, await client.GetByteArrayAsync("images/" + Beta + ".png"));
        // Looks up the run author's Aid and expects both books to carry it: with Aid 7 and the two
        // books Alpha and Beta, the expected string is "7,7".
        string aid = Sql("SELECT string_agg(\"Aid\"::text, ',') FROM \"Authors\" WHERE \"Name\" = @p", "Author" + Run);
        Assert.Equal(aid + "," + aid, Sql("SELECT string_agg(\"Aid\"::text, ',') FROM \"Books\" WHERE \"Name\" LIKE '%' || @p", Run));
    }

    [Fact]
    public async Task UploadOfAFileThatIsNotAnImageSavesNothing()
    {
        await LogInAsAdmin();
        Assert.Contains("/Home/uploadImage", await Upload("Home/uploadImage", "notes.txt", "Text" + Run, 1, 5));
        // getItem answering false shows that no book row was written for the text file.
        Assert.Equal("false", await Get("Home/getItem?id=Text" + Run));
    }

    [Fact]
    public async Task AdminPagesWithoutAdminLogInShowLogIn()
    {
        // The four requests run in order on this logged-out session. Post with no fields sends an
        // empty form to uploadImage.
        foreach (string page in new[] { await Get("Home/upload"), await Post("Home/uploadImage"), await Get("Home/editBook/1"), await Get("Home/deleteBook/1") })
        {
            Assert.Contains("<h1>Log in</h1>", page);
        }
    }

    [Fact]
    public async Task EditBookChangesItsNameAndPrice()
    {
        await books.Value;
        await LogInAsAdmin();
        await Upload("Home/uploadImage", "g" + Run + ".png", "Gamma" + Run, 3, 30);
        int bid = await Bid("Gamma" + Run);
        string form = await Get("Home/editBook/" + bid);
        Assert.Contains("value=\"Gamma" + Run + "\"", form);
        Assert.Contains("value=\"30\"", form);
        // Restore/{bid} rewrites the same book: after Gamma at 30 becomes Delta at 40, category 3
        // lists Delta and no longer lists Gamma.
        Assert.Contains("<h1>Admin</h1>", await Upload("Home/Restore/" + bid, "d" + Run + ".png", "Delta" + Run, 3, 40));
        string list = await Get("Home/category1/3");
        Assert.Contains("Delta" + Run + " 40", list);
        Assert.DoesNotContain("Gamma" + Run, list);
    }

    [Fact]
    public async Task DeleteBookTakesItOffTheList()
    {
        await books.Value;
        await LogInAsAdmin();
        await Upload("Home/uploadImage", "o" + Run + ".png", "Omega" + Run, 3, 50);
        // Bid is awaited first, so the delete path is built from the book's current key.
        Assert.Contains("<h1>Admin</h1>", await Get("Home/deleteBook/" + await Bid("Omega" + Run)));
        Assert.DoesNotContain("Omega" + Run, await Get("Home/category1/3"));
    }

    [Fact]
    public async Task CategoryListsItsOwnBooksAndBookPagesShowThem()
    {
        await books.Value;
        string fiction = await Get("Home/category/1");
        Assert.Contains(Alpha + " 10", fiction);
        // Beta was uploaded in category 2, so it must not appear in category 1's list.
        Assert.DoesNotContain(Beta, fiction);
        int bid = await Bid(Alpha);
        Assert.Contains("<h1>" + Alpha + "</h1>", await Get("Home/Detail/" + bid));
        string buy = await Get("Home/Buy/" + bid);
        Assert.Contains("<h1>" + Alpha + "</h1>", buy);
        Assert.Contains("/Home/Cart/" + bid, buy);
    }

    [Fact]
    public async Task SearchFindsBooksByTheStartOfTheirName()
    {
        await books.Value;
        // Drops the last character of Alpha, so the search passes only as a prefix match. Beta
        // starts differently and must be left out.
        string found = await Get("Home/search?search=" + Alpha.Substring(0, Alpha.Length - 1));
        Assert.Contains(Alpha, found);
        Assert.DoesNotContain(Beta, found);
        Assert.Equal(20, JsonDocument.Parse(await Get("Home/getItem?id=" + Beta)).RootElement.GetProperty("Price").GetInt32());
        // searchpro answers a found name as a JSON string, quotes included.
        Assert.Equal("\"" + Beta + "\"", await Get("Home/searchpro?model=" + Beta));
        Assert.Equal("false", await Get("Home/getItem?id=Nobody" + Run));
        Assert.Equal("false", await Get("Home/searchpro?model=Nobody" + Run));
    }

    [Fact]
    public async Task ItemPagesShowNamePriceAndImage()
    {
        await books.Value;
        Assert.Contains("<h1>" + Beta + "</h1>\n<img src=\"/images/" + Beta + ".png\" />\n<p>20</p>", await Get("Home/det?data=" + Beta));
        // show_item builds the page from the query values alone: the name, the price and the image
        // path under /images/.
        Assert.Contains("<h1>Ink</h1>\n<img src=\"/images/ink.png\" />\n<p>7</p>", await Get("Home/show_item?name=Ink&price=7&image=ink.png"));
    }

    [Fact]
    public async Task AuthorsPageShowsTheFirstAuthorAndPlainPagesOpen()
    {
        await books.Value;
        // The query has no @p, so the default empty value is bound and unused. The page must show
        // the name stored for Aid 1.
        Assert.Contains("<p>" + Sql("SELECT \"Name\" FROM \"Authors\" WHERE \"Aid\" = 1") + "</p>", await Get("Home/getAuthors"));
        Assert.Contains("<h1>Contact</h1>", await Get("Home/Contact"));
        Assert.Contains("<h1>Subpage</h1>", await Get("Home/subpage"));
    }

    [Fact]
    public async Task CartAddsRemovesAndBillsBooks()
    {
        await books.Value;
        int alpha = await Bid(Alpha), beta = await Bid(Beta);
        // New sessions that never opened the home page; the other shopper's cart stays apart.
        var other = new ShopTests();
        // Removing from an empty cart on a new session still renders the cart, with a bill of 0.
        Assert.Contains("Bill: 0", await other.Get("Home/remove/" + alpha));
        // Beta in the other shopper's cart must not reach this session: the counts below would be
        // 4 and 60 if carts were shared.
        await other.Get("Home/Cart/" + beta);
        // Adding to the cart answers with the shop's home page.
        Assert.Contains("<h1>Bookshop</h1>", await Get("Home/Cart/" + alpha));
        await Get("Home/Cart/" + alpha);
        await Get("Home/Cart/" + beta);
        string cart = await Get("Home/showcart");
        // Each cart line ends in one Remove link, so the split yields one more piece than there
        // are lines. Alpha twice and Beta once give 3 lines and a bill of 10 + 10 + 20 = 40.
        Assert.Equal(3, cart.Split("Remove</a>").Length - 1);
        Assert.Contains("Bill: 40", cart);
        // Removing Alpha takes out one of its two lines: 2 lines remain and the bill is 10 + 20 =
        // 30.
        cart = await Get("Home/remove/" + alpha);
        Assert.Equal(2, cart.Split("Remove</a>").Length - 1);
        Assert.Contains("Bill: 30", cart);
    }

    [Fact]
    public async Task CheckoutOrdersForASavedUserOnly()
    {
        await Post("Home/Add", "UserName", "dan" + Run, "Password", "pw");
        Assert.Contains("/Home/order", await Get("Home/checkout"));
        Assert.Contains("<h1>Your order is taken</h1>", await Post("Home/order", "UserName", "dan" + Run, "password", "pw"));
        // A wrong password shows the order form again instead of taking the order.
        Assert.Contains("<h1>Order</h1>", await Post("Home/order", "UserName", "dan" + Run, "password", "wrong"));
    }
}
