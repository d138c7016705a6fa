/*
 * Builds an in-memory site: three users, a Clients list with one Title field, and an Orders list
 * with text, number, date, boolean, choice, lookup and user fields, plus six orders. Build stores
 * the web and both lists in static fields and makes the web current, so every call replaces the
 * previous site. AddOrder must run after Clients is filled, because each order's client is read
 * from Clients by item ID.
 */
using System;
using Microsoft.SharePoint;

namespace Examples.CAMLFilter.Example
{
    /// <summary>
    /// A small site in the SharePoint stand-in: Clients (Title), and Orders with a field of each
    /// kind the filters and the search form handle.
    /// </summary>
    public static class DemoSite
    {
        /// <summary>
        /// Shared by every request; DemoPage reads Orders for its view's title and list ID.
        /// </summary>
        public static SPWeb Web;
        public static SPList Clients;
        public static SPList Orders;

        /// <summary>Builds the site anew and makes it the current web.</summary>
        public static void Build()
        {
            Web = new SPWeb(new SPSite(), "Demo");
            SPContext.Current = new SPContext(Web);
            SPUser ann = Web.AllUsers.Add("demo\\ann", "Ann Lee");
            SPUser bob = Web.AllUsers.Add("demo\\bob", "Bob Stone");
            SPUser cid = Web.AllUsers.Add("demo\\cid", "Cid Moss");
            Clients = Web.Lists.Add("Clients");
            Clients.Fields.Add(new SPField("Title", "Title", SPFieldType.Text));
            // The three clients get IDs 1, 2 and 3 in this order; the orders below refer to them
            // by these numbers.
            foreach (string name in new[] { "Acme", "Acme East", "Globex" }) Clients.AddItem()["Title"] = name;
            Orders = Web.Lists.Add("Orders");
            Orders.Fields.Add(new SPField("Title", "Title", SPFieldType.Text));
            Orders.Fields.Add(new SPField("Amount", "Amount", SPFieldType.Number));
            Orders.Fields.Add(new SPField("Due", "Due", SPFieldType.DateTime));
            Orders.Fields.Add(new SPField("Paid", "Paid", SPFieldType.Boolean));
            // Add returns the field it was given, which lets the description be set on the same
            // line.
            Orders.Fields.Add(new SPFieldChoice("Status", "Status", "New", "Active", "Closed")).Description = "The order's state";
            // Points at the Clients list and shows its Title field.
            Orders.Fields.Add(new SPFieldLookup("Client", "Client", SPFieldType.Lookup, Clients, "Title"));
            // A User field has no lookup list; its values are built from SPUser ID and Name.
            Orders.Fields.Add(new SPFieldLookup("Owner", "Owner", SPFieldType.User, null, null));
            // The second-to-last argument is a Clients item ID: 1 is Acme, 3 is Globex.
            AddOrder("Pens", 10, new DateTime(2026, 1, 10), true, "New", 1, ann);
            AddOrder("Paper", 25.5, new DateTime(2026, 2, 1), false, "Active", 3, bob);
            AddOrder("Ink", 40, new DateTime(2026, 3, 5), false, "Active", 2, ann);
            AddOrder("Desk", 300, new DateTime(2026, 4, 20), true, "Closed", 1, bob);
            AddOrder("Chair", 120, new DateTime(2026, 5, 2), false, "New", 3, cid);
            AddOrder("Lamp", 35, new DateTime(2026, 6, 15), true, "Closed", 2, cid);
        }

        private static void AddOrder(string title, double amount, DateTime due, bool paid, string status, int client, SPUser owner)
        {
            SPListItem item = Orders.AddItem();
            item["Title"] = title;
            item["Amount"] = amount;
            item["Due"] = due;
            item["Paid"] = paid;
            item["Status"] = status;
            // Stores the ID together with the client's title, so ID 2 gives a lookup value whose
            // text is "Acme East"; an ID not in Clients makes GetItemById throw.
            item["Client"] = new SPFieldLookupValue(client, (string)Clients.GetItemById(client)["Title"]);
            item["Owner"] = new SPFieldLookupValue(owner.ID, owner.Name);
        }
    }
}
