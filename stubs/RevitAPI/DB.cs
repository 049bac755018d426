// Stand-in for Revit's RevitAPI.dll (Autodesk.Revit.DB): Revit is a CAD host that can't run here.
// It holds only the members that the add-in and the stand-in host call, over a plain in-memory
// model opened from a JSON model file (ModelFile.cs), in feet, Revit's internal unit.
using System.Collections;
using System.Globalization;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_FireAlarmDevices = -2008085, OST_MEPSpaces = -2003600, OST_Planting = -2001360, OST_RvtLinks = -2001352,
        OST_Topography = -2001340, OST_LightingFixtures = -2001120, OST_Rooms = -2000160, OST_Doors = -2000023, OST_Walls = -2000011,
    }
    public enum BuiltInParameter { ALL_MODEL_INSTANCE_COMMENTS = -1010106 }
    public enum ParameterType { Invalid = 0, Length = 4, ElectricalApparentPower = 134 }
    public enum DisplayUnitType { DUT_MILLIMETERS = 2, DUT_VOLT_AMPERES = 84 }
    public enum StorageType { None, Integer, Double, String }
    public enum CategoryType { Model = 1 }
    public enum ViewFamily { FloorPlan }
    public enum ViewDetailLevel { Coarse }
    public enum DisplayStyle { ShadingWithEdges = 4 }
    public enum ViewDiscipline { Architectural = 1 }
    public enum RenderNodeAction { Proceed, Skip }
    public enum SpatialElementBoundaryLocation { Finish, Center }

    public class ElementId : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInParameter parameter) : this((int)parameter) { }
        public int IntegerValue { get; }
        public bool Equals(ElementId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public XYZ Add(XYZ other) => this + other;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####}, {2:0.####})", X, Y, Z);

        /// <summary>Stand-in helper: turns the point about a vertical axis through center.</summary>
        internal XYZ RotateZ(XYZ center, double angle)
        {
            var d = this - center;
            return center + new XYZ(d.X * Math.Cos(angle) - d.Y * Math.Sin(angle), d.X * Math.Sin(angle) + d.Y * Math.Cos(angle), d.Z);
        }
    }

    public class Transform
    {
        private Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public static Transform Identity => CreateTranslation(new XYZ(0, 0, 0));
        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1));
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) => new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public abstract class Curve
    {
        public abstract IList<XYZ> Tessellate();
    }

    public class Line : Curve
    {
        private readonly XYZ start, end;
        private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
        public XYZ Origin => start;
        public override IList<XYZ> Tessellate() => new List<XYZ> { start, end };
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        public XYZ Point { get; internal set; }
        public double Rotation { get; internal set; }
    }

    public class Category
    {
        internal static readonly Dictionary<BuiltInCategory, string> Names = new()
        {
            [BuiltInCategory.OST_FireAlarmDevices] = "Fire Alarm Devices", [BuiltInCategory.OST_MEPSpaces] = "Spaces",
            [BuiltInCategory.OST_Planting] = "Planting", [BuiltInCategory.OST_RvtLinks] = "RVT Links",
            [BuiltInCategory.OST_Topography] = "Topography", [BuiltInCategory.OST_LightingFixtures] = "Lighting Fixtures",
            [BuiltInCategory.OST_Rooms] = "Rooms", [BuiltInCategory.OST_Doors] = "Doors", [BuiltInCategory.OST_Walls] = "Walls",
        };
        internal Category(BuiltInCategory category) { Id = new ElementId((int)category); Name = Names[category]; }
        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType => CategoryType.Model;
        public BuiltInCategory BuiltInCategory => (BuiltInCategory)Id.IntegerValue;
        public static Category GetCategory(Document document, BuiltInCategory category) => document.Settings.Categories.Cast<Category>().FirstOrDefault(c => c.Id.IntegerValue == (int)category);
    }

    /// <summary>
    /// Only the nine categories listed in Category.Names exist in this stub, so
    /// Category.GetCategory finds no others. In Revit, a document holds all of its categories.
    /// </summary>
    public class Categories : IEnumerable
    {
        private readonly List<Category> categories = Category.Names.Keys.Select(c => new Category(c)).ToList();
        public IEnumerator GetEnumerator() => categories.GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Definition
    {
        public string Name { get; internal set; }
        public ParameterType ParameterType { get; internal set; }
    }

    public class Parameter
    {
        private object value;
        internal Parameter(Element owner, Definition definition, ElementId id, StorageType storageType, object value)
        {
            Element = owner; Definition = definition; Id = id; StorageType = storageType; this.value = value;
        }
        internal Element Element { get; }
        public Definition Definition { get; }
        public ElementId Id { get; }
        public StorageType StorageType { get; }
        internal Parameter CopyTo(Element owner) => new Parameter(owner, Definition, Id, StorageType, value);

        /// <summary>
        /// These always store the value and return true, whatever the StorageType. Revit refuses a
        /// value that does not fit the parameter's storage type, and refuses any value for a
        /// read-only parameter.
        /// </summary>
        public bool Set(string text) => SetValue(text);
        public bool Set(double number) => SetValue(number);
        public bool Set(int number) => SetValue(number);
        private bool SetValue(object newValue)
        {
            var old = value;
            Element.Document.Change(Element, () => value = old);
            value = newValue;
            return true;
        }

        /// <summary>The value in display units: lengths in millimetres, apparent power in VA.</summary>
        public string AsValueString()
        {
            if (StorageType != StorageType.Double) return Convert.ToString(value, CultureInfo.InvariantCulture);
            var number = Convert.ToDouble(value ?? 0.0);
            // Millimetres and VA are fixed in this stub, unlike Revit, which formats values by the
            // document's project unit settings.
            return Definition.ParameterType switch
            {
                ParameterType.Length => (number * UnitUtils.FEET_TO_MM).ToString("0.##", CultureInfo.InvariantCulture),
                ParameterType.ElectricalApparentPower => (number / UnitUtils.VA_TO_INTERNAL).ToString("0.##", CultureInfo.InvariantCulture) + " VA",
                _ => number.ToString("0.####", CultureInfo.InvariantCulture),
            };
        }
    }

    public static class UnitUtils
    {
        internal const double FEET_TO_MM = 304.8;
        internal const double VA_TO_INTERNAL = 1 / (0.3048 * 0.3048);
        /// <summary>
        /// Only millimetres and volt-amperes convert in this stub; Revit converts every display
        /// unit type.
        /// </summary>
        public static double ConvertToInternalUnits(double value, DisplayUnitType unit) => unit switch
        {
            DisplayUnitType.DUT_MILLIMETERS => value / FEET_TO_MM,
            DisplayUnitType.DUT_VOLT_AMPERES => value * VA_TO_INTERNAL,
            _ => throw new ArgumentException("Unit not held by the stand-in: " + unit),
        };
    }

    public class Element
    {
        private string name;
        private readonly Dictionary<Guid, Entity> entities = new();
        internal Element(Document document, string name)
        {
            Document = document;
            this.name = name;
            Id = new ElementId(document.NextId());
        }
        public Document Document { get; }
        public ElementId Id { get; internal set; }
        /// <summary>
        /// Built from the document title and the id in this stub, unlike Revit, whose UniqueId is
        /// GUID based.
        /// </summary>
        public string UniqueId => $"{Document.Title}-{Id.IntegerValue:x8}";
        public bool IsValidObject { get; internal set; } = true;
        public Category Category { get; internal set; }
        public Location Location { get; internal set; }
        public List<Parameter> Parameters { get; } = new();

        public virtual string Name
        {
            get => name;
            set
            {
                var old = name;
                Document.Change(this, () => name = old);
                name = value;
            }
        }

        public Parameter get_Parameter(BuiltInParameter parameter) => Parameters.FirstOrDefault(p => p.Id.IntegerValue == (int)parameter);
        /// <summary>
        /// Elements without an override give null in this stub, and no override looks at the view.
        /// Revit computes a box from the element's geometry for the given view.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        public Entity GetEntity(Schema schema) => entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();
        public void SetEntity(Entity entity)
        {
            var had = entities.TryGetValue(entity.SchemaGuid, out var old);
            Document.Change(this, () => { if (had) entities[entity.SchemaGuid] = old; else entities.Remove(entity.SchemaGuid); });
            entities[entity.SchemaGuid] = entity.Copy();
        }
        internal void Store(Entity entity) => entities[entity.SchemaGuid] = entity;

        /// <summary>Stand-in helper: the elements that go with this one when it is deleted.</summary>
        internal virtual bool DependsOn(Element other) => false;
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, string name) : base(document, name) { }
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document, "Project Information") { }
    }

    public class Phase : Element
    {
        internal Phase(Document document, string name) : base(document, name) { }
    }

    public class PhaseArray
    {
        private readonly List<Phase> phases;
        internal PhaseArray(List<Phase> phases) { this.phases = phases; }
        public int Size => phases.Count;
        public Phase this[int index] => phases[index];
    }

    public class Level : Element
    {
        internal Level(Document document, string name, double elevation) : base(document, name) { Elevation = elevation; }
        public double Elevation { get; }
        public static Level Create(Document document, double elevation) => document.Add(new Level(document, "Level " + document.NextFreeNumber(), elevation));
    }

    public class Wall : Element
    {
        internal XYZ Start, End;
        internal double Height;
        internal Wall(Document document, XYZ start, XYZ end, double width, double height) : base(document, "Wall")
        {
            Start = start; End = end; Width = width; Height = height;
            Category = new Category(BuiltInCategory.OST_Walls);
        }
        public double Width { get; }
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var half = Width / 2;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(Start.X, End.X) - half, Math.Min(Start.Y, End.Y) - half, Math.Min(Start.Z, End.Z)),
                Max = new XYZ(Math.Max(Start.X, End.X) + half, Math.Max(Start.Y, End.Y) + half, Math.Max(Start.Z, End.Z) + Height),
            };
        }
    }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public class BoundarySegment
    {
        private readonly Curve curve;
        internal BoundarySegment(Curve curve) { this.curve = curve; }
        public Curve GetCurve() => curve;
    }

    /// <summary>A room or space: boundary loops in plan (the first is the outer one), on its level.</summary>
    public class SpatialElement : Element
    {
        internal readonly List<List<XYZ>> Loops;
        internal double Height;
        internal ElementId LevelId;
        internal SpatialElement(Document document, string name, List<List<XYZ>> loops) : base(document, name) { Loops = loops; }
        public Level Level => Document.GetElement(LevelId) as Level;
        public string Number { get; internal set; }
        public double Area => Location == null || Loops.Count == 0 ? 0 : Math.Abs(SignedArea(Loops[0])) - Loops.Skip(1).Sum(l => Math.Abs(SignedArea(l)));
        public double Perimeter => Loops.Sum(l => l.Select((p, i) => Distance(p, l[(i + 1) % l.Count])).Sum());

        /// <summary>
        /// The options are ignored and the stored loops come back unchanged. Revit places the
        /// boundary at the wall finish or the wall centre, as the options ask.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            if (Location == null) return new List<IList<BoundarySegment>>();
            return Loops.Select(l => (IList<BoundarySegment>)l.Select((p, i) => new BoundarySegment(Line.CreateBound(p, l[(i + 1) % l.Count]))).ToList()).ToList();
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (Location == null) return null;
            var all = Loops.SelectMany(l => l).ToList();
            var z = ((LocationPoint)Location).Point.Z;
            return new BoundingBoxXYZ { Min = new XYZ(all.Min(p => p.X), all.Min(p => p.Y), z), Max = new XYZ(all.Max(p => p.X), all.Max(p => p.Y), z + Height) };
        }

        internal static double SignedArea(List<XYZ> loop) => loop.Select((p, i) => p.X * loop[(i + 1) % loop.Count].Y - loop[(i + 1) % loop.Count].X * p.Y).Sum() / 2;
        private static double Distance(XYZ a, XYZ b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    public class Family : Element
    {
        internal Family(Document document, string name, BuiltInCategory category) : base(document, name) { FamilyCategory = category; }
        internal BuiltInCategory FamilyCategory;
        internal List<Parameter> InstanceParameters = new();
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        private bool isActive;
        internal FamilySymbol(Family family, string name) : base(family.Document, name)
        {
            Family = family;
            Category = new Category(family.FamilyCategory);
        }
        public Family Family { get; }
        public string FamilyName => Family.Name;
        public bool IsActive => isActive;

        public void Activate()
        {
            Document.Change(this, () => isActive = false);
            isActive = true;
        }

        public ElementType Duplicate(string name)
        {
            if (Family.GetFamilySymbolIds().Any(id => Document.GetElement(id).Name == name))
                throw new ArgumentException($"The name '{name}' is already in use.");
            var copy = new FamilySymbol(Family, name);
            copy.Parameters.AddRange(Parameters.Select(p => p.CopyTo(copy)));
            return Document.Add(copy);
        }

        internal override bool DependsOn(Element other) => other == Family;
    }

    public class FamilyInstance : Element
    {
        internal ElementId FromRoomId = ElementId.InvalidElementId, ToRoomId = ElementId.InvalidElementId;
        internal BoundingBoxXYZ Box;
        internal FamilyInstance(FamilySymbol symbol, XYZ point) : base(symbol.Document, null)
        {
            Symbol = symbol;
            Category = symbol.Category;
            Location = new LocationPoint { Point = point };
            FacingOrientation = new XYZ(0, 1, 0);
            HandOrientation = new XYZ(1, 0, 0);
            Parameters.Add(new Parameter(this, new Definition { Name = "Comments" }, new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), StorageType.String, ""));
            Parameters.AddRange(symbol.Family.InstanceParameters.Select(p => p.CopyTo(this)));
        }
        public override string Name => Symbol.Name;
        public FamilySymbol Symbol { get; }
        public Element Host { get; internal set; }
        public XYZ FacingOrientation { get; internal set; }
        public XYZ HandOrientation { get; internal set; }
        public Room FromRoom => Document.GetElement(FromRoomId) as Room;
        public Room ToRoom => Document.GetElement(ToRoomId) as Room;
        /// <summary>
        /// The phase is ignored in this stub, unlike Revit, which gives the room on each side in
        /// that phase.
        /// </summary>
        public Room get_FromRoom(Phase phase) => FromRoom;
        public Room get_ToRoom(Phase phase) => ToRoom;

        /// <summary>The box given in the model file, or null.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view) => Box;

        internal override bool DependsOn(Element other) => other == Symbol;
    }

    public class GroupType : ElementType
    {
        internal GroupType(Document document, string name) : base(document, name) { }

        /// <summary>As in Revit, a name that another group type of the document has is refused.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document.Elements.OfType<GroupType>().Any(t => t != this && t.Name == value))
                    throw new ArgumentException($"The name '{value}' is already in use.");
                base.Name = value;
            }
        }
    }

    public class Group : Element
    {
        internal Group(GroupType type) : base(type.Document, type.Name) { GroupType = type; }
        public GroupType GroupType { get; }
        public override string Name => GroupType.Name;
        internal override bool DependsOn(Element other) => other == GroupType;
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document linkDocument;
        private readonly Transform transform;
        internal RevitLinkInstance(Document document, Document linkDocument, Transform transform) : base(document, linkDocument.Title)
        {
            this.linkDocument = linkDocument;
            this.transform = transform;
            Category = new Category(BuiltInCategory.OST_RvtLinks);
        }
        public Document GetLinkDocument() => linkDocument;
        public Transform GetTransform() => transform;
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, string name, ViewFamily viewFamily) : base(document, name) { ViewFamily = viewFamily; }
        public ViewFamily ViewFamily { get; }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
        public ElementType Duplicate(string name) => Document.Add(new ViewFamilyType(Document, name, ViewFamily));
    }

    public class View : Element
    {
        internal readonly HashSet<ElementId> HiddenCategoryIds = new();
        internal ElementId TypeId;
        internal View(Document document, string name) : base(document, name) { }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public DisplayStyle DisplayStyle { get; set; }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
        public int SunlightIntensity { get; set; }
        /// <summary>
        /// This method and the view's settable properties do not go through Document.Change, so
        /// they need no transaction and a rollback does not undo them. Revit requires an open
        /// transaction for these changes.
        /// </summary>
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) HiddenCategoryIds.Add(categoryId); else HiddenCategoryIds.Remove(categoryId);
        }
        internal override bool DependsOn(Element other) => other.Id.Equals(TypeId);
    }

    public class ViewPlan : View
    {
        internal ViewPlan(Document document, string name) : base(document, name) { }
        internal Level GenLevel;

        /// <summary>The cut plane lies 4 ft above the level, as in a new Revit plan's view range.</summary>
        internal double CutPlaneElevation => GenLevel.Elevation + 4;

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level ?? throw new ArgumentException("levelId is not a level.");
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.FloorPlan })
                throw new ArgumentException("viewFamilyTypeId is not a floor plan type.");
            return document.Add(new ViewPlan(document, level.Name) { GenLevel = level, TypeId = viewFamilyTypeId });
        }
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> elements = new();
        public bool Insert(Element element)
        {
            if (elements.Contains(element)) return false;
            elements.Add(element);
            return true;
        }
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IFamilyLoadOptions { }

    public class Document
    {
        private int nextId = 1;
        private Transaction openTransaction;
        internal readonly List<Element> Elements = new();
        internal List<ElementId> StartSelection = new();

        internal Document(ApplicationServices.Application application, string pathName)
        {
            Application = application;
            PathName = pathName;
            Title = Path.GetFileNameWithoutExtension(pathName);
            Create = new Creation.Document(this);
        }
        public ApplicationServices.Application Application { get; }
        public string Title { get; }
        public string PathName { get; }
        /// <summary>
        /// Always true in this stub, unlike Revit, where a closed document's object is no longer
        /// valid.
        /// </summary>
        public bool IsValidObject => true;
        public Creation.Document Create { get; }
        public Settings Settings { get; } = new Settings();
        public PhaseArray Phases => new PhaseArray(Elements.OfType<Phase>().ToList());
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().First();

        public Element GetElement(ElementId id) => id == null ? null : Elements.FirstOrDefault(e => e.Id.Equals(id));
        public Element GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.UniqueId == uniqueId);
        /// <summary>
        /// Does nothing in this stub, unlike Revit, which brings the model's geometry up to date.
        /// </summary>
        public void Regenerate() { }

        /// <summary>Deletes the element and what depends on it (a view family type takes its views).</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var element = GetElement(elementId) ?? throw new ArgumentException("The element does not exist.");
            var doomed = new List<Element> { element };
            for (var i = 0; i < doomed.Count; i++)
                doomed.AddRange(Elements.Where(e => e.DependsOn(doomed[i]) && !doomed.Contains(e)));
            foreach (var e in doomed) Remove(e);
            return doomed.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// The load options are ignored in this stub, unlike Revit, which consults them when the
        /// family is already in the document.
        /// </summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = ModelFile.LoadFamily(this, filename);
            return family != null;
        }

        internal int NextId() => nextId++;
        internal int NextFreeNumber() => Elements.Count + 1;
        internal void ReserveIds(int usedId) => nextId = Math.Max(nextId, usedId + 1);

        internal T Add<T>(T element) where T : Element
        {
            Change(null, () => { Elements.Remove(element); element.IsValidObject = false; });
            Elements.Add(element);
            openTransaction?.Added.Add(element.Id);
            return element;
        }

        private void Remove(Element element)
        {
            var index = Elements.IndexOf(element);
            Change(null, () => { Elements.Insert(index, element); element.IsValidObject = true; });
            Elements.RemoveAt(index);
            element.IsValidObject = false;
            openTransaction.Deleted.Add(element.Id);
        }

        /// <summary>Every change goes through here: it needs an open transaction, which keeps its undo.</summary>
        internal void Change(Element element, Action undo)
        {
            if (openTransaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
            openTransaction.Undo.Push(undo);
            if (element != null) openTransaction.Modified.Add(element.Id);
        }

        internal void Open(Transaction transaction)
        {
            if (openTransaction != null)
                throw new InvalidOperationException("Another transaction is already open in this document.");
            openTransaction = transaction;
        }

        internal void Close(bool committed)
        {
            var closing = openTransaction;
            openTransaction = null;
            if (committed && closing.Undo.Count > 0)
                Application.OnDocumentChanged(new DocumentChangedEventArgs(this, closing));
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private bool started;
        internal readonly Stack<Action> Undo = new();
        internal readonly List<ElementId> Added = new(), Deleted = new();
        internal readonly HashSet<ElementId> Modified = new();
        public Transaction(Document document) { this.document = document; }

        /// <summary>
        /// The name is ignored and nothing is returned. In Revit, Start and Commit return a
        /// TransactionStatus, and the name labels the undo entry.
        /// </summary>
        public void Start(string name)
        {
            document.Open(this);
            started = true;
        }

        public void Commit()
        {
            if (!started) throw new InvalidOperationException("The transaction has not been started.");
            started = false;
            document.Close(true);
        }

        public void RollBack()
        {
            if (!started) throw new InvalidOperationException("The transaction has not been started.");
            while (Undo.Count > 0) Undo.Pop().Invoke();
            started = false;
            document.Close(false);
        }

        public void Dispose()
        {
            if (started) RollBack();
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory category;
        public ElementCategoryFilter(BuiltInCategory category) { this.category = category; }
        internal override bool Passes(Element element) => element.Category?.Id.IntegerValue == (int)category;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly IList<ElementFilter> filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters; }
        internal override bool Passes(Element element) => filters.Any(f => f.Passes(element));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;
        /// <summary>
        /// Iterating without any filter is allowed in this stub, unlike Revit, which throws when a
        /// collector has no filter applied.
        /// </summary>
        public FilteredElementCollector(Document document) { elements = document.Elements.ToList(); }
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfClass(Type type) => Keep(type.IsInstanceOfType);
        public FilteredElementCollector WhereElementIsNotElementType() => Keep(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Keep(filter.Passes);
        private FilteredElementCollector Keep(Func<Element, bool> predicate)
        {
            elements = elements.Where(predicate).ToList();
            return this;
        }
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        /// <summary>Turns the element about the axis, which the stand-in takes as vertical.</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var element = document.GetElement(elementId);
            var location = element.Location as LocationPoint ?? throw new ArgumentException("The element cannot be rotated.");
            var instance = element as FamilyInstance;
            var (point, rotation, facing, hand) = (location.Point, location.Rotation, instance?.FacingOrientation, instance?.HandOrientation);
            document.Change(element, () =>
            {
                (location.Point, location.Rotation) = (point, rotation);
                if (instance != null) (instance.FacingOrientation, instance.HandOrientation) = (facing, hand);
            });
            location.Point = point.RotateZ(axis.Origin, angle);
            location.Rotation = rotation + angle;
            if (instance == null) return;
            var origin = new XYZ(0, 0, 0);
            instance.FacingOrientation = facing.RotateZ(origin, angle);
            instance.HandOrientation = hand.RotateZ(origin, angle);
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room(Document document, string name, List<List<XYZ>> loops) : base(document, name, loops)
        {
            Category = new Category(BuiltInCategory.OST_Rooms);
        }

        /// <summary>Inside the outer loop, outside the holes, between the room's floor and its top.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            var box = get_BoundingBox(null);
            if (box == null || point.Z < box.Min.Z || point.Z > box.Max.Z) return false;
            return Inside(Loops[0], point) && !Loops.Skip(1).Any(l => Inside(l, point));
        }

        private static bool Inside(List<XYZ> loop, XYZ p)
        {
            var inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                if ((loop[i].Y > p.Y) != (loop[j].Y > p.Y) &&
                    p.X < (loop[j].X - loop[i].X) * (p.Y - loop[i].Y) / (loop[j].Y - loop[i].Y) + loop[i].X)
                    inside = !inside;
            }
            return inside;
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Transaction transaction;
        internal DocumentChangedEventArgs(Document document, Transaction transaction) { Document = document; this.transaction = transaction; }
        public Document GetDocument() => Document;
        private Document Document { get; }
        public ICollection<ElementId> GetAddedElementIds() => transaction.Added.Where(id => Document.GetElement(id) != null).ToList();
        public ICollection<ElementId> GetDeletedElementIds() => transaction.Deleted.Where(id => !transaction.Added.Contains(id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds() => transaction.Modified.Where(id => !transaction.Added.Contains(id) && Document.GetElement(id) != null).ToList();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public class Document
    {
        private readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new ArgumentException("The symbol is not active.");
            return document.Add(new FamilyInstance(symbol, location));
        }

        /// <summary>
        /// The element ids are ignored, so the group holds nothing. Revit groups those elements.
        /// </summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            var type = document.Add(new GroupType(document, "Group " + document.NextFreeNumber()));
            return document.Add(new Group(type));
        }
    }
}
