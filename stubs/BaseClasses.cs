// Stand-in for the host's shared classes: the simulation object base classes, the XML
// serializer, the global settings and the subscription check (Support.Initialization).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums;

namespace WELNOLIO.SharedClasses.UnitOperations
{
    public abstract class BaseClass : ISimulationObject
    {
        /// <summary>
        /// The host's JSON settings, set once: each object is written with its type where the
        /// declared type is an interface, and shared references are kept.
        /// </summary>
        static BaseClass()
        {
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, PreserveReferencesHandling = PreserveReferencesHandling.Objects };
        }

        public string Name { get; set; } = "";
        public string ComponentName { get; set; } = "";
        public virtual string ComponentDescription { get; set; } = "";
        public bool Calculated { get; set; }
        public DateTime LastUpdated { get; set; }
        public virtual SimulationObjectClass ObjectClass { get; set; }
        [XmlIgnore, JsonIgnore] public IGraphicObject GraphicObject { get; set; }
        [XmlIgnore, JsonIgnore] public IFlowsheet FlowSheet { get; set; }
        [XmlIgnore, JsonIgnore] public virtual IPropertyPackage PropertyPackage { get; set; }
        [XmlIgnore, JsonIgnore] public ISimulationObject Owner { get; set; }
        public virtual bool MobileCompatible => true;

        public void SetFlowsheet(IFlowsheet flowsheet) => FlowSheet = flowsheet;
        public IFlowsheet GetFlowsheet() => FlowSheet;
        public virtual void Calculate(object args = null) { }
        public virtual void PerformPostCalcValidation() { }
        public virtual void DisplayEditForm() { }
        public virtual void UpdateEditForm() { }
        public virtual void CloseEditForm() { }
        public virtual string GetDisplayDescription() => ComponentDescription;
        public virtual string GetDisplayName() => GetType().Name;
        public virtual object GetIconBitmap() => null;
        public virtual byte[] GetIconBitmapBytes() => null;
        public virtual string[] GetDefaultProperties() => new string[0];
        public virtual string[] GetProperties(PropertyType proptype) => GetDefaultProperties();
        public virtual object GetPropertyValue(string prop, IUnitsOfMeasure su = null) => 0.0;
        public virtual string GetPropertyUnit(string prop, IUnitsOfMeasure su = null) => "";

        public virtual object CloneXML()
        {
            var obj = (ICustomXMLSerialization)Activator.CreateInstance(GetType());
            obj.LoadData(SaveData());
            return obj;
        }

        public virtual object CloneJSON() => JsonConvert.DeserializeObject(JsonConvert.SerializeObject(this), GetType());

        public virtual List<XElement> SaveData()
        {
            var elements = XMLSerializer.XMLSerializer.Serialize(this);
            elements.Insert(0, new XElement("Type", GetType().FullName));
            return elements;
        }

        public virtual bool LoadData(List<XElement> data) => XMLSerializer.XMLSerializer.Deserialize(this, data);
    }
}

namespace WELNOLIO.UnitOperations.UnitOperations
{
    public abstract class UnitOpBaseClass : SharedClasses.UnitOperations.BaseClass
    {
    }
}

namespace WELNOLIO.XMLSerializer
{
    /// <summary>Writes public fields and properties of plain types, one element each.</summary>
    public static class XMLSerializer
    {
        static IEnumerable<MemberInfo> Members(object obj) => obj.GetType()
            .GetMembers(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => (m is FieldInfo || m is PropertyInfo p && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                && !m.IsDefined(typeof(XmlIgnoreAttribute), true) && !m.IsDefined(typeof(NonSerializedAttribute), true)
                && IsPlain(TypeOf(m)))
            .GroupBy(m => m.Name).Select(g => g.First());

        static Type TypeOf(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;

        static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(List<double>);

        public static List<XElement> Serialize(object obj)
        {
            var list = new List<XElement>();
            foreach (var m in Members(obj))
            {
                var value = m is FieldInfo f ? f.GetValue(obj) : ((PropertyInfo)m).GetValue(obj);
                string text = value is List<double> l ? string.Join(" ", l.Select(d => d.ToString("R", CultureInfo.InvariantCulture)))
                    : value is double d1 ? d1.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                list.Add(new XElement(m.Name, text ?? ""));
            }
            return list;
        }

        public static bool Deserialize(object obj, List<XElement> elements)
        {
            var members = Members(obj).ToDictionary(m => m.Name);
            foreach (var el in elements)
            {
                if (!members.TryGetValue(el.Name.LocalName, out var m) || el.HasElements) continue;
                var t = TypeOf(m);
                object value = t == typeof(List<double>) ? el.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToList()
                    : t.IsEnum ? Enum.Parse(t, el.Value) : Convert.ChangeType(el.Value, t, CultureInfo.InvariantCulture);
                if (m is FieldInfo f) f.SetValue(obj, value); else ((PropertyInfo)m).SetValue(obj, value);
            }
            return true;
        }
    }
}

namespace WELNOLIO.GlobalSettings
{
    public static class Settings
    {
        public static bool DrawingAntiAlias = true;
        public static double DpiScale = 1.0;
        public static CancellationTokenSource TaskCancellationTokenSource = new CancellationTokenSource();
    }
}

namespace WELNOLIO.Support
{
    /// <summary>Stand-in for the host's subscription check: unpaid (0) unless a test sets a level.</summary>
    public static class Initialization
    {
        static int accessLevel;

        public static int GetAccessLevel() => accessLevel;

        public static void SetAccessLevel(int level) => accessLevel = level;
    }
}
