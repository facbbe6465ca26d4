/*
 * Pairs a feature class definition with a dataset name string.
 */
using ArcGIS.Core.Data;

namespace arcgispro_dotnet.Class;

public class FeatureDefinitionRecord
{
    public FeatureClassDefinition FeatureClassDefinition;
    public string DatasetName;
}
