// Stand-in for the host application's SDK (DTuneInterface): the log, and the storage of XML data
// in files, one folder for each DataScope. Written from the product's calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace DTuneInterface
{
    /// <summary>
    /// The application log: each line goes to the log file and to the console.
    /// </summary>
    public static class pdiLog
    {
        private static readonly object s_lock = new object();

        /// <summary>The log file, in the storage folder.</summary>
        public static string LogFile
        {
            get { return Path.Combine(pdiStorageAPI.RootFolder, "pdi.log"); }
        }

        public static void Add(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        public static void Add(string format, params object[] args)
        {
            Write("ERROR", Format(format, args));
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", Format(format, args));
        }

        public static void Warning(string format, params object[] args)
        {
            Write("WARNING", Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private static void Write(string level, string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
            lock (s_lock)
            {
                Console.Error.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(pdiStorageAPI.RootFolder);
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Named pieces of data kept in files, one folder for each DataScope.
    /// </summary>
    public static class pdiStorageAPI
    {
        private static string s_root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DTune");

        /// <summary>The folder that holds every scope's folder.</summary>
        public static string RootFolder
        {
            get { return s_root; }
            set { s_root = value; }
        }

        private static string PathOf(DataScope scope, string name)
        {
            return Path.Combine(RootFolder, scope.ToString(), name + ".xml");
        }

        public static bool Save(DataScope scope, string name, string data)
        {
            try
            {
                string path = PathOf(scope, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, data);
                return true;
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
                return false;
            }
        }

        /// <summary>
        /// False when nothing was saved under that name.
        /// </summary>
        public static bool Load(DataScope scope, string name, out string data)
        {
            data = null;
            string path = PathOf(scope, name);
            if (!File.Exists(path))
            {
                return false;
            }
            data = File.ReadAllText(path);
            return true;
        }
    }

    /// <summary>
    /// Attribute names of stored data.
    /// </summary>
    public static class xName
    {
        public static readonly XName type = "type";
        public static readonly XName version = "version";
    }

    /// <summary>
    /// Base of the classes that store data as XML: a collection is kept as an element named after
    /// the member that holds it.
    /// </summary>
    public abstract class pdiPersistanceDataBase
    {
        private static string NameOf<T>(Expression<Func<T>> member)
        {
            return ((MemberExpression)member.Body).Member.Name;
        }

        protected static XElement ToXmlCollection<TKey, TValue>(Expression<Func<Dictionary<TKey, TValue>>> member,
                                                               Dictionary<TKey, TValue> values)
        {
            return new XElement(NameOf(member),
                                values.Select(pair => new XElement("item",
                                                                   new XAttribute("key", pair.Key),
                                                                   new XAttribute("value", pair.Value))));
        }

        /// <summary>
        /// Null when the text is not XML.
        /// </summary>
        protected static XElement Load(string xml)
        {
            try
            {
                return XElement.Parse(xml);
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
                return null;
            }
        }

        /// <summary>
        /// Fills values from the member's element under root; false when there is none or an item
        /// does not parse.
        /// </summary>
        protected static bool ToValueCollection<TKey, TValue>(XElement root,
                                                              Expression<Func<Dictionary<TKey, TValue>>> member,
                                                              Dictionary<TKey, TValue> values)
        {
            XElement collection = root == null ? null : root.Element(NameOf(member));
            if (collection == null)
            {
                return false;
            }
            try
            {
                TypeConverter keyConverter = TypeDescriptor.GetConverter(typeof(TKey));
                TypeConverter valueConverter = TypeDescriptor.GetConverter(typeof(TValue));
                foreach (XElement item in collection.Elements("item"))
                {
                    values[(TKey)keyConverter.ConvertFromInvariantString((string)item.Attribute("key"))] =
                        (TValue)valueConverter.ConvertFromInvariantString((string)item.Attribute("value"));
                }
                return true;
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
                return false;
            }
        }
    }
}
