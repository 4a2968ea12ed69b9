// Stand-in for Revit's API, written from the add-in's calls: changing an element's type, and
// assembly instances (renamed through their type).
namespace Autodesk.Revit.DB;

public partial class Element
{
    /// <summary>A type fits when it is of the same class and category as the element's own type.</summary>
    public bool IsValidType(ElementId typeId)
        => doc?.GetElement(typeId) is ElementType t && t.cat == cat && doc.GetElement(GetTypeId())?.GetType() == t.GetType();

    public ElementId ChangeTypeId(ElementId typeId)
    {
        doc.AssertModifiable();
        if (!IsValidType(typeId)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The type {typeId} is not valid for element {id}.");
        this.typeId = typeId.Value;
        return Id;
    }
}

public partial class AssemblyInstance : Element { }
