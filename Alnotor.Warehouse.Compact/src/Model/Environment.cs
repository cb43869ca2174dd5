/*
 * Loads the open base's environment.xml into static collections and defines the model types read
 * from it. The types refer to each other by id or name rather than by reference: a user lists
 * warehouse ids resolved against Warehouses, a group lists document type names resolved against
 * DocumentTypes, and a document type names the Operation to run. These lookups read the static
 * collections at call time, so they reflect whichever Load ran last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// The open base's environment.xml: users, warehouses, groups, document types, operations
    /// and the names of the start and exit handler operations.
    /// </summary>
    public static class Environment
    {
        private static string onStartHandlerName;
        private static string onExitHandlerName;

        public static UserCollection Users { get; private set; } = new UserCollection();
        public static List<WarehouseInfo> Warehouses { get; private set; } = new List<WarehouseInfo>();
        public static List<Group> Groups { get; private set; } = new List<Group>();
        public static List<DocumentType> DocumentTypes { get; private set; } = new List<DocumentType>();
        public static OperationCollection Operations { get; private set; } = new OperationCollection();

        public static Operation OnStartHandler
        {
            // Looked up on each read, so it is null when the root has no OnStartHandler attribute
            // or no operation has that name.
            get { return Operations.FindByName(onStartHandlerName); }
        }

        public static Operation OnExitHandler
        {
            get { return Operations.FindByName(onExitHandlerName); }
        }

        internal static void Load(string path)
        {
            // A missing container element such as Users simply yields no items, while a missing
            // file or malformed XML throws before any state changes.
            XElement root = XDocument.Load(path).Root;
            var users = new UserCollection();
            // An absent Password attribute becomes the empty string, which LoginForm treats as no
            // password.
            users.AddRange(root.Elements("Users").Elements("User").Select(e => new User
            {
                Id = (string)e.Attribute("Id"),
                Name = (string)e.Attribute("Name"),
                Password = (string)e.Attribute("Password") ?? "",
                GroupId = (string)e.Attribute("GroupId"),
                WarehouseIds = e.Elements("Warehouse").Select(w => w.Value).ToList()
            }));
            var warehouses = root.Elements("Warehouses").Elements("Warehouse")
                .Select(e => new WarehouseInfo { Id = (string)e.Attribute("Id"), Name = (string)e.Attribute("Name") }).ToList();
            var groups = root.Elements("Groups").Elements("Group").Select(e => new Group
            {
                Id = (string)e.Attribute("Id"),
                Name = (string)e.Attribute("Name"),
                OnStartHandlerName = (string)e.Attribute("OnStartHandlerName"),
                DocumentTypeNames = e.Elements("DocumentType").Select(d => d.Value).ToList()
            }).ToList();
            // A missing IsDemo reads as false; a value that is not a valid boolean throws.
            var types = root.Elements("DocumentTypes").Elements("DocumentType").Select(e => new DocumentType
            {
                Name = (string)e.Attribute("Name"),
                OperationName = (string)e.Attribute("OperationName"),
                IsDemo = (bool?)e.Attribute("IsDemo") ?? false
            }).ToList();
            var operations = new OperationCollection();
            operations.AddRange(root.Elements("Operations").Elements("Operation").Select(e => new Operation
            {
                Name = (string)e.Attribute("Name"),
                Actions = e.Elements("Action").Select(a => new Action { Interactive = (bool?)a.Attribute("Interactive") ?? false, Message = (string)a.Attribute("Message") }).ToList()
            }));

            // Everything is parsed into locals first and assigned only here, so a load that throws
            // keeps the previous environment whole.
            Users = users;
            Warehouses = warehouses;
            Groups = groups;
            DocumentTypes = types;
            Operations = operations;
            onStartHandlerName = (string)root.Attribute("OnStartHandler");
            onExitHandlerName = (string)root.Attribute("OnExitHandler");
        }
    }

    public class User
    {
        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// MD5 hex of the password; empty for none.
        /// </summary>
        public string Password { get; set; }
        public string GroupId { get; set; }
        public List<string> WarehouseIds { get; set; } = new List<string>();

        /// <summary>
        /// index is a position in WarehouseIds, not an id. The result is null when that id has no
        /// entry in Environment.Warehouses.
        /// </summary>
        public WarehouseInfo GetWarehouse(int index)
        {
            string id = WarehouseIds[index];
            return Environment.Warehouses.Find(w => w.Id == id);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class UserCollection : List<User>
    {
        public User FindById(string id)
        {
            return Find(u => u.Id == id);
        }

        public UserCollection FindByPassword(string passwordMd5)
        {
            var users = new UserCollection();
            // The match is an exact, case-sensitive string compare, so stored hashes must use the
            // same lower-case hex that MD5.Digest produces.
            users.AddRange(this.Where(u => u.Password == passwordMd5));
            return users;
        }
    }

    public class WarehouseInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Group
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string OnStartHandlerName { get; set; }
        public List<string> DocumentTypeNames { get; set; } = new List<string>();

        public List<DocumentType> GetDocumentTypes(bool hideDemo)
        {
            // The result keeps the order of Environment.DocumentTypes, not of DocumentTypeNames.
            // Example: names [B, A] with types A (demo) and B give [A, B], or only [B] when
            // hideDemo is true.
            return Environment.DocumentTypes.Where(t => DocumentTypeNames.Contains(t.Name) && !(hideDemo && t.IsDemo)).ToList();
        }
    }

    public class DocumentType
    {
        public string Name { get; set; }
        public string OperationName { get; set; }
        public bool IsDemo { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The document types that the main form lists.
    /// </summary>
    public static class DocumentStorage
    {
        public static List<DocumentType> Descriptions { get; private set; } = new List<DocumentType>();

        public static void UpdateDescriptions(List<DocumentType> types)
        {
            // The list is kept by reference, not copied.
            Descriptions = types;
        }
    }

    public static class MD5
    {
        /// <summary>
        /// Lower-case hex of the MD5 of the text's UTF-8 bytes.
        /// </summary>
        public static string Digest(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Each of the 16 hash bytes becomes two lower-case hex digits, giving 32
                // characters.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }

    public class Operation
    {
        public string Name { get; set; }
        public List<Action> Actions { get; set; } = new List<Action>();
        public object ParentActivity { get; set; }
    }

    public class OperationCollection : List<Operation>
    {
        public Operation FindByName(string name)
        {
            // A null or empty name returns null without searching; otherwise the result is the
            // first operation with exactly that name.
            return string.IsNullOrEmpty(name) ? null : Find(o => o.Name == name);
        }
    }

    /// <summary>
    /// A step of an operation: an interactive one shows its message and waits for the user, the
    /// others write it to the log.
    /// </summary>
    public class Action
    {
        public bool Interactive { get; set; }
        public string Message { get; set; }
    }
}
