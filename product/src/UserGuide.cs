using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DTuneInterface;

namespace product
{
    /// <summary>
    /// Opens the user guide at a topic. The guide's address and the ids of its named topics are in
    /// UserGuideMap.xml, a resource of this assembly.
    /// </summary>
    public static class UserGuide
    {
        /// <summary>
        /// The topic is an id (an integer or its text) or a topic name of the map.
        /// </summary>
        public static void ShowTopic(object topic)
        {
            string url = GetTopicUrl(topic);
            if (url == null)
            {
                pdiLog.Warning("UserGuide: no topic '{0}'", topic);
                return;
            }

            Process.Start(url);
        }

        /// <summary>
        /// The guide's address at the topic, or null for a name the map does not hold.
        /// </summary>
        internal static string GetTopicUrl(object topic)
        {
            XElement map;
            using (Stream stream = typeof(UserGuide).Assembly.GetManifestResourceStream("UserGuideMap.xml"))
            {
                map = XElement.Load(stream);
            }

            int id;
            if (!int.TryParse(Convert.ToString(topic), out id))
            {
                XElement entry = map.Elements("Topic").FirstOrDefault(t => (string)t.Attribute("name") == topic as string);
                if (entry == null)
                {
                    return null;
                }
                id = (int)entry.Attribute("id");
            }

            return string.Format((string)map.Attribute("url"), id);
        }
    }
}
