/*
 * Holds one scheduled job (title, run times, stop limit, delete flag and a polymorphic schedule
 * settings object) and copies it deeply or converts it to and from XML by hand. WriteXml walks the
 * public properties by reflection and writes each one as a text element, except the settings,
 * which go through an XmlSerializer for their runtime subclass. ReadXml reverses this: it matches
 * each child element to a property by name, and it treats any element whose name starts with
 * "Schedule" as the settings, looking up the subclass of that name in this namespace. Clone shares
 * no mutable state with the original, because it also clones the settings.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;
using System.Xml.Schema;
using System.Xml;
using System.Collections.Generic;

namespace GarsaLio.GalvoNix
{
    public  class ScheduleJob : ICloneable, IXmlSerializable
    {
        #region Members

        private string jobTitle;
        private bool isCustomTitle;
        private DateTime lastRunTime;
        private DateTime nextRunTime;
        /// <summary>
        /// Starting with a ScheduleOnce means the settings are never null after construction, and
        /// the setter below keeps it that way.
        /// </summary>
        private ScheduleSettings scheduleSettings = new ScheduleOnce();
        private bool deleteTaskAtFinish = false;
        /// <summary>
        /// The default is 12 hours. It reaches XML only as text, through StopTaskAfterEncoded.
        /// </summary>
        private TimeSpan stopTaskAfter = new TimeSpan(12,0,0);
      
        #endregion // Members

        #region Properties

        #region Public Properties
      
        /// <summary>
        /// Gets or sets the title of the job
        /// </summary>
        public string JobTitle
        {
            get { return jobTitle; }
            set { jobTitle = value; }
        }

        /// <summary>
        /// Set title status
        /// True - (user)custom title
        /// False - default title
        /// </summary>
        public bool IsCustomTitle
        {
            get { return isCustomTitle; }
            set { isCustomTitle = value; }
        }

        /// <summary>
        /// Returns the last running date time
        /// is setted when job runs
        /// </summary>
        public DateTime LastRunTime
        {
            get { return lastRunTime; }
            set { lastRunTime = value; }
        }

        /// <summary>
        /// Get or Sets the next running time of Job (to be set)
        /// </summary>
        public DateTime NextRunTime
        {
            get { return nextRunTime; }
            set {  nextRunTime = value; }

        }

       /// <summary>
        /// Gets or sets the typed schedule settings of the current job
       /// </summary>
        public ScheduleSettings ScheduleSettings
        {
            get { return scheduleSettings; }
            set
            {
                // Rejecting null lets Clone, WriteXml and ScheduleJobCollection dereference the
                // settings without checks.
                if (value == null)
                {
                    throw new NullReferenceException("The property cannot be null");
                }

                scheduleSettings = value;
            }
        }

        /// <summary>
        /// Gets or set the status of delete the task after running
        /// </summary>
        public bool DeleteTaskAtFinish
        {
            get { return deleteTaskAtFinish; }
            set { deleteTaskAtFinish = value; }
        }

        /// <summary>
        /// Gets or set the default time when the current job must stop running
        /// </summary>
        [XmlIgnore]
        public TimeSpan StopTaskAfter
        {
            get { return stopTaskAfter; }
            set { stopTaskAfter = value; }
        }

        /// <summary>
        /// Gets or sets the timespan or encodes the property <see cref="StopTaskAfter"/>
        /// </summary>
        public string StopTaskAfterEncoded
        {
            // TimeSpan.ToString gives text such as 12:00:00, which TimeSpan.TryParse reads back to
            // the same value.
            get { return StopTaskAfter.ToString(); }
            set
            {
                TimeSpan newValue;
                // Text that does not parse is ignored, so the previous value is kept rather than
                // an exception being thrown.
                if (TimeSpan.TryParse(value, out newValue))
                {
                    StopTaskAfter = newValue;
                }
               
            }
        }
        #endregion // Public Properties
      
        #endregion //Properties

        #region ICloneable Members

        public ScheduleJob Clone()
        {
            // MemberwiseClone copies the value fields and shares the immutable title string. Only
            // the settings object needs its own copy, so that editing the clone's schedule leaves
            // this job unchanged.
            ScheduleJob obj = (ScheduleJob)this.MemberwiseClone();
            obj.scheduleSettings = this.scheduleSettings.Clone();
            return obj;
        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }
        #endregion

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            Dictionary<string, System.Reflection.PropertyInfo> properties =
               new Dictionary<string, PropertyInfo>();

            // The name lookup lets each child element be mapped to its property in one step.
            PropertyInfo[] pis = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo pi in pis)
                properties.Add(pi.Name, pi);

            // Content is read only when the reader sits on a ScheduleJob element; otherwise the
            // method only advances the reader at the end.
            if (reader.Name == this.GetType().Name)
            {
                XmlReader subtree = reader.ReadSubtree();
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element)
                    {
                        // A failure on one element, whether it is an unknown name, an unparsable
                        // value or an unsupported type, is caught here. That element is skipped,
                        // its property keeps its current value, and the remaining elements still
                        // load.
                        try
                        {
                            string property = subtree.Name;
                            Type propertyType = null;
                            // The root ScheduleJob element is also visited by the subtree reader.
                            // It is excluded so that it is not treated as settings; its later
                            // lookup fails and is skipped.
                            if (property.StartsWith("Schedule") && property != typeof(ScheduleJob).Name)
                            {
                                // For example, "ScheduleDaily" resolves to
                                // GarsaLio.GalvoNix.ScheduleDaily. The true flag makes an unknown
                                // name throw, so that element is skipped.
                                propertyType = Type.GetType(this.GetType().Namespace + "." + property,true);
                                property = "ScheduleSettings";
                            }
                            PropertyInfo pi = properties[property];

                            if (pi.PropertyType == typeof(ScheduleSettings))
                            {
                                XmlReader settingsSubtree = subtree.ReadSubtree();
                                // The serializer is built for the concrete subclass named by the
                                // element, matching how WriteXml wrote it.
                                XmlSerializer ser = new XmlSerializer(propertyType);
                                this.ScheduleSettings = (ScheduleSettings)ser.Deserialize(settingsSubtree);
                            }
                            else
                            {

                                // This moves onto the text child. An empty element stays on the
                                // element node, whose Value is empty: a string property then
                                // becomes "", while DateTime.Parse and bool.Parse throw and the
                                // element is skipped.
                                if (!subtree.IsEmptyElement)
                                    subtree.Read();
                                if (pi.PropertyType == typeof(string))
                                    pi.SetValue(this, subtree.Value, null);
                                else if (pi.PropertyType == typeof(DateTime))
                                    pi.SetValue(this, DateTime.Parse(subtree.Value), null);
                                else if (pi.PropertyType == typeof(bool))
                                    pi.SetValue(this, bool.Parse(subtree.Value), null);
                                else
                                    throw new NotSupportedException();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

            }



            // This moves the caller's reader on by one node after the job has been read.
            reader.Read();
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);


            // Every property not marked XmlIgnore must be a string, bool, DateTime or
            // ScheduleSettings, or this loop throws NotSupportedException. DateTimes are written
            // in the "s" pattern yyyy-MM-ddTHH:mm:ss, which DateTime.Parse reads back. Bools are
            // written as True or False, which bool.Parse accepts.
            foreach (PropertyInfo pi in properties)
            {
                // StopTaskAfter is skipped here; its value travels as the StopTaskAfterEncoded
                // string instead.
                if (pi.GetCustomAttributes(typeof(XmlIgnoreAttribute), true).Length == 0)
                {
                    if (pi.PropertyType == typeof(ScheduleSettings))
                    {
                        // Using the runtime type gives the element the subclass name, such as
                        // ScheduleWeekly, which the "Schedule" prefix rule in ReadXml depends on.
                        XmlSerializer ser = new XmlSerializer(this.ScheduleSettings.GetType());
                        ser.Serialize(writer, this.ScheduleSettings);
                    }
                    else if (pi.PropertyType == typeof(DateTime))
                        writer.WriteElementString(pi.Name, ((DateTime)pi.GetValue(this, null)).ToString("s"));
                    else if (pi.PropertyType == typeof(string))
                        writer.WriteElementString(pi.Name, (string)pi.GetValue(this, null));  
                    else if (pi.PropertyType == typeof(bool))
                        writer.WriteElementString(pi.Name, pi.GetValue(this, null).ToString());

                    else
                        throw new NotSupportedException();
                }
            }
        }

        #endregion
    }
}
