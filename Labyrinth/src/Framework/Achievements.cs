/*
 * Declares the XML shape of an achievement list: each Achievement carries an id attribute, a name,
 * a description and an array of Condition elements. XmlSerializer reads and writes it through
 * these attributes and the parameterless constructor.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Squared.Task;
using System.ComponentModel;

namespace Labyrinth.Framework
{
    [XmlType("Achievements")]
    public class AchievementList : List<Achievement>
    {
    }

    public class Achievement
    {
        /// <summary>
        /// When an attribute is missing from the XML, its field keeps the default here: null
        /// filters and a required count of 1.
        /// </summary>
        public class Condition {
            [XmlAttribute("eventName")]
            public string EventNameFilter = null;
            [XmlAttribute("eventData")]
            public string EventDataFilter = null;
            [XmlAttribute("count")]
            public int RequiredCount = 1;
        }

        public Achievement () {
        }

        [XmlAttribute("id")]
        public string ID;
        public string Name;
        public string Description;
        [XmlArray("Conditions"), XmlArrayItem("Condition")]
        public Condition[] Conditions;
    }
}
