namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    using PriteTor.SelsaVan.CalleZa.Revit.Models;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;
    using Autodesk.Revit.UI;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using RevitElementType = global::Autodesk.Revit.DB.ElementType;
    using RevitXYZ = global::Autodesk.Revit.DB.XYZ;

    /// <summary>
    /// A task to place luminaires in the revit document.
    /// </summary>
    internal class LightComputerPlaceLuminairesTask : IRevitTask
    {
        /// <summary>
        /// Converts the planner's metre coordinates to Revit's internal feet: 2 m becomes 2 ×
        /// 3.2808399 = 6.5616798 ft.
        /// </summary>
        private const double METER_TO_FEET = 3.2808399;
        private const string LUMINAIRE_TYPE_PARAMETER_NAME = "type";
        /// <summary>
        /// An option key with this prefix targets a type parameter, while a key without it targets
        /// an instance parameter.
        /// </summary>
        private const string LUMINAIRE_PARAMETER_FOR_TYPE_PREFIX = "_type_.";
        /// <summary>
        /// The temporary type name is the prefix plus the family name, so each family has one temp
        /// type, made anew from the chosen symbol for each placement.
        /// </summary>
        private const string TEMP_DUPLICATE_PREFIX = "ivl temp - ";

        /// <summary>
        /// Maps built-in parameter ids to fixed option keys, so they match no matter what display
        /// name the parameter has.
        /// </summary>
        private static Dictionary<ElementId, string> POSSIBLE_NAME_FOR_PARAMETER_ID = new Dictionary<ElementId, string>
        {
            { new ElementId((BuiltInParameter)(-1010503)), "builtin_intensity" }, // Parameter.LuminousIntensity
            { new ElementId((BuiltInParameter)(-1140004)), "builtin_load" }, // Parameter.ElectricalApparentLoad
        };

        private readonly RevitTaskExecutor taskExecutor;
        private readonly IRevitFamilyDownloader familyDownloader;

        /// <summary>
        /// Initializes a new instance of the <see cref="LightComputerPlaceLuminairesTask"/> class.
        /// </summary>
        /// <param name="familyDownloader">The familyDownloader.</param>
        public LightComputerPlaceLuminairesTask(RevitTaskExecutor taskExecutor, IRevitFamilyDownloader familyDownloader)
        {
            this.taskExecutor = taskExecutor;
            this.familyDownloader = familyDownloader;
        }

        /// <summary>
        /// Gets the input type.
        /// </summary>
        public Type InputType => typeof(LightComputerPlaceLuminairesTaskData);

        /// <summary>
        /// Gets the output type.
        /// </summary>
        public Type OutputType => typeof(bool);

        /// <summary>
        /// Executes the task asynchronously with the specified input data.
        /// </summary>
        /// <param name="data">The data to be processed by the task.</param>
        /// <returns>The processed data.</returns>
        public async Task<object> ExecuteAsync(object data)
        {
            // Any other payload type arrives here as null.
            return await ExecuteAsync(data as LightComputerPlaceLuminairesTaskData);
        }

        private async Task<bool> ExecuteAsync(LightComputerPlaceLuminairesTaskData data)
        {
            // Returns true only after the transaction commits; any exception leads to a dialog and
            // false.
            Func<UIApplication, object> executeFunc = (uiApp) =>
            {
                try
                {
                    // Get the active document.
                    var uiDocument = uiApp.ActiveUIDocument;
                    if (uiDocument is null)
                        throw new Exception("No active UI Document.");

                    var document = uiDocument.Document;
                    if (document is null)
                        throw new Exception("No active Document.");


                    // Start a transaction to create luminaires.
                    using (var transaction = new Transaction(document))
                    {

                        // All placements share this one transaction, so a failure in any placement
                        // undoes every placement in the request.
                        transaction.Start("CalleZa Place Luminaires");
                        try
                        {

                            // Loop all placement data to process them.
                            foreach (var placementData in data.LuminairePlacements)
                            {
                                // Load the luminaire family.
                                var luminaireFamily = this.familyDownloader.DownloadFamilyAsync(uiDocument, placementData.LuminaireUrl, true)
                                    .Result;
                                if (luminaireFamily is null)
                                    throw new Exception("Failed to load the Family.");

                                // Get the standard family symbol.
                                FamilySymbol familySymbol = null;
                                // A "type" option chooses the symbol by its exact name; an unknown
                                // name gives null and aborts the whole request.
                                if (placementData.LuminaireOptionValues.TryGetValue(LUMINAIRE_TYPE_PARAMETER_NAME, out var typeNameObj))
                                { 
                                    familySymbol = this.GetFamilySymbolForName(luminaireFamily, typeNameObj.ToString());
                                }
                                else
                                {
                                    // Find the first family symbol in the family if no "type" value is given.
                                    familySymbol = document.GetElement(luminaireFamily.GetFamilySymbolIds().First()) as FamilySymbol;
                                }

                                if (familySymbol is null)
                                    throw new Exception("Family Symbol not found.");


                                // If the placement data contains luminaire options for a type,
                                // duplicate the type and use the instance built in parameters to change the values
                                // so the different luminaires with different options can be placed easily without
                                // the need for an extra instance parameters.
                                var hasTypeParameterInUrl = placementData.LuminaireOptionValues.Keys.Any(x => x.StartsWith(LUMINAIRE_PARAMETER_FOR_TYPE_PREFIX));
                                // Type options are never written to the chosen symbol itself; they
                                // go to a temp copy, and that copy is then duplicated under a name
                                // built from the resulting values.
                                if (hasTypeParameterInUrl)
                                {
                                    var tempTypeName = TEMP_DUPLICATE_PREFIX + luminaireFamily.Name;
                                    var tempFamilySymbol = this.GetFamilySymbolForName(luminaireFamily, tempTypeName);
                                    if (tempFamilySymbol is not null)
                                    {
                                        // A temp type left by an earlier placement holds that
                                        // placement's symbol and values, so it is replaced.
                                        document.Delete(tempFamilySymbol.Id);
                                    }
                                    tempFamilySymbol = familySymbol.Duplicate(tempTypeName) as FamilySymbol;

                                    // Go trough all parameters to fill the type parameter values with the luminaire option value.
                                    var valuesPerParameterName = new Dictionary<string, string>();
                                    foreach (Autodesk.Revit.DB.Parameter parameter in tempFamilySymbol.Parameters)
                                    {
                                        var type_parameterName = parameter.Definition.Name;
                                        if (POSSIBLE_NAME_FOR_PARAMETER_ID.ContainsKey(parameter.Id))
                                        {
                                            type_parameterName = POSSIBLE_NAME_FOR_PARAMETER_ID[parameter.Id];
                                        }

                                        // For example, the option key "_type_.builtin_load" is
                                        // applied to the parameter whose id maps to
                                        // "builtin_load".
                                        string luminaireUrlParameterKey = LUMINAIRE_PARAMETER_FOR_TYPE_PREFIX + type_parameterName;

                                        if (placementData.LuminaireOptionValues.ContainsKey(luminaireUrlParameterKey))
                                        {
                                            var optionValue = placementData.LuminaireOptionValues[luminaireUrlParameterKey];
                                            SetParameterValue(parameter, optionValue);

                                            // The first parameter found under a given name decides
                                            // the text used in the type name.
                                            if (!valuesPerParameterName.ContainsKey(type_parameterName))
                                            {
                                                // The value is read back after it is set, so the
                                                // type name shows Revit's formatted value and not
                                                // the raw option.
                                                valuesPerParameterName.Add(type_parameterName, parameter.AsValueString());
                                            }
                                        }
                                    }

                                    // Generate the correct type name.
                                    var typeParameterValueDescriptions = valuesPerParameterName.Keys
                                        .OrderBy(x => x)
                                        .Select(x => valuesPerParameterName[x])
                                        .ToList();

                                    var correctTypeName = luminaireFamily.Name;
                                    foreach (var typeParameterValueDescription in typeParameterValueDescriptions)
                                    {
                                        // For example, family "Lamp" with the values "A" and "B"
                                        // gives the type name "Lamp - A - B".
                                        correctTypeName += " - " + typeParameterValueDescription;
                                    }

                                    // Use either the duplicated type with the correct name or use the modified temp family symbol.
                                    var correctFamilySymbol = this.GetFamilySymbolForName(luminaireFamily, correctTypeName);
                                    // An existing type with the same name is reused and its values
                                    // are not set again.
                                    if (correctFamilySymbol is null)
                                    {
                                        correctFamilySymbol = tempFamilySymbol.Duplicate(correctTypeName) as FamilySymbol;

                                        if (correctFamilySymbol is null)
                                            throw new Exception("Failed to create new Symbol");
                                    }

                                    familySymbol = correctFamilySymbol;
                                }

                                // A symbol has to be active before instances of it can be placed.
                                if (!familySymbol.IsActive)
                                    familySymbol.Activate();

                                // Create a element list for each created family instance.
                                var createdInstanceIds = new List<ElementId>();

                                // Loop all points to place the luminaires.
                                foreach (var point in placementData.Points)
                                {
                                    // Place the luminaire.
                                    var location = new RevitXYZ(
                                        point.X * METER_TO_FEET,
                                        point.Y * METER_TO_FEET,
                                        point.Z * METER_TO_FEET);

                                    var familyInstance = document.Create.NewFamilyInstance(location, familySymbol, StructuralType.NonStructural);
                                    createdInstanceIds.Add(familyInstance.Id);

                                    // Rotate the luminaire if the RotationAngle is present.
                                    if (placementData.RotationAngle != 0)
                                    {
                                        // The rotation axis is vertical through the insertion
                                        // point, so the fixture turns in plan around its own
                                        // location. The angle is passed straight to Revit, which
                                        // reads it as radians.
                                        var rotationAxisForInstanceRotation = Line.CreateBound(location, location.Add(new RevitXYZ(0, 0, 1)));
                                        ElementTransformUtils.RotateElement(
                                            document,
                                            familyInstance.Id,
                                            rotationAxisForInstanceRotation,
                                            placementData.RotationAngle);
                                    }

                                    // Place luminaire options.
                                    if (placementData.LuminaireOptionValues.Count > 0)
                                    {
                                        foreach (Autodesk.Revit.DB.Parameter parameter in familyInstance.Parameters)
                                        {
                                            var parameterName = parameter.Definition.Name;
                                            if (POSSIBLE_NAME_FOR_PARAMETER_ID.ContainsKey(parameter.Id))
                                            {
                                                parameterName = POSSIBLE_NAME_FOR_PARAMETER_ID[parameter.Id];
                                            }

                                            // The "type" key only selects the symbol, so it is
                                            // never written to an instance parameter.
                                            if (LUMINAIRE_TYPE_PARAMETER_NAME != parameterName
                                                && placementData.LuminaireOptionValues.ContainsKey(parameterName))
                                            {
                                                var optionValue = placementData.LuminaireOptionValues[parameterName];
                                                SetParameterValue(parameter, optionValue);
                                            }
                                        }
                                    }
                                }

                                // If there are luminaires created, create a group out of them
                                // and give the group a name with the placement data information.
                                if (createdInstanceIds.Count > 0)
                                {
                                    // Creates one group per placement entry; it holds only the
                                    // instances created for that entry.
                                    var group = document.Create.NewGroup(createdInstanceIds);
                                    // For example, room "Office" with 3 fixtures gives the name
                                    // "IVL_Office_count-3".
                                    var groupTypeName = this.CreateLuminairePlacementGroupTag(document, placementData.RoomId, createdInstanceIds.Count);

                                    group.GroupType.Name = groupTypeName;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The transaction is rolled back before the exception is rethrown, so
                            // the outer handler leaves the model unchanged.
                            transaction.RollBack();
                            throw e;
                        }

                        // Regenerates the model before committing, so the new instances and
                        // changed parameters are up to date.
                        document.Regenerate();
                        transaction.Commit();
                    }
                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    System.Console.WriteLine(e.Message);
                    return false;
                }

                return true;
            };

            var result = await taskExecutor.Execute(executeFunc) as bool?;
            return result.HasValue && result.Value;
        }

        /// <summary>
        /// Searches the family's own symbols by exact, case-sensitive name and returns null when no
        /// symbol matches.
        /// </summary>
        private FamilySymbol GetFamilySymbolForName(Family family, string symbolName)
        {
            ISet<ElementId> familySymbolIds = family.GetFamilySymbolIds();
            foreach (ElementId id in familySymbolIds)
            {
                FamilySymbol symbol = family.Document.GetElement(id) as FamilySymbol;
                if (symbol != null && symbol.Name == symbolName)
                {
                    return symbol;
                }
            }
            return null;
        }

        private void SetParameterValue(Autodesk.Revit.DB.Parameter parameter, object value)
        {
            // Parameters with any other storage type, such as ElementId, are left unchanged.
            if (parameter.StorageType == StorageType.String)
            {
                parameter.Set(value.ToString());
                return;
            }

            if (parameter.StorageType == StorageType.Double)
            {
                var setValue = Convert.ToDouble(value);

                var paramType = parameter.Definition.ParameterType;
                // Only these two parameter types are converted to internal units; every other
                // double is stored as it was given.
                switch (paramType)
                {
                    case ParameterType.Length:
                        setValue = UnitUtils.ConvertToInternalUnits(setValue, DisplayUnitType.DUT_MILLIMETERS);
                        break;
                    case ParameterType.ElectricalApparentPower:
                        setValue = UnitUtils.ConvertToInternalUnits(setValue, DisplayUnitType.DUT_VOLT_AMPERES);
                        break;
                }

                parameter.Set(setValue);
                return;
            }

            if (parameter.StorageType == StorageType.Integer)
            {
                // For integer parameters only bool and whole-number values (JSON gives them as
                // long) are applied; values of any other runtime type are skipped without an error.
                if (value is bool)
                {
                    parameter.Set((bool)value ? 1 : 0);
                }
                else if (value is int || value is long)
                {
                    parameter.Set(Convert.ToInt32(value));
                }
            }
        }

        private string CreateLuminairePlacementGroupTag(Document document, string roomUniqueId, int luminaireCount)
        {
            var roomName = string.Empty;
            // A room id that is null or cannot be found lands in the catch block, so the group
            // still gets a name.
            try
            {
                var room = document.GetElement(roomUniqueId);
                roomName = room.Name;
            }
            catch (Exception)
            {
                roomName = "no-room-found";
            }

            // The group type name follows the pattern IVL_<roomName>_count-<n>. Group type names
            // are unique, so a name in use gets " (1)", then " (2)", as the file names of FileWriter.
            var tag = $"IVL_{roomName}_count-{luminaireCount}";
            var groupTypeNames = new FilteredElementCollector(document).OfClass(typeof(GroupType)).Select(x => x.Name).ToList();
            for (var counter = 1; groupTypeNames.Contains(tag); counter++)
            {
                tag = $"IVL_{roomName}_count-{luminaireCount} ({counter})";
            }
            return tag;
        }
    }

        internal class LightComputerPlaceLuminairesTaskData
        {
            /// <summary>
            /// This is a public field, not a property, and it has no JsonProperty name, so it binds
            /// to the key "LuminairePlacements".
            /// </summary>
            public List<LightComputerPlaceLuminairesTaskDataLuminairePlacementData> LuminairePlacements = new List<LightComputerPlaceLuminairesTaskDataLuminairePlacementData>();
        }

        internal class LightComputerPlaceLuminairesTaskDataLuminairePlacementData
        {
            public string RoomId { get; set; }

            public string LuminaireUrl { get; set; }

            /// <summary>
            /// Keys without the "_type_." prefix set instance parameters, keys with it set type
            /// parameters, and the key "type" selects the symbol.
            /// </summary>
            public Dictionary<string, object> LuminaireOptionValues { get; set; } = new Dictionary<string, object>();

            /// <summary>
            /// The points are in metres and are converted to feet when the fixtures are placed.
            /// </summary>
            public List<PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.XYZ> Points { get; set; } = new List<PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.XYZ>();

            /// <summary>
            /// A value of zero skips the rotation step altogether.
            /// </summary>
            public double RotationAngle { get; set; }
        }
}
