/*
 * Pairs a feature class definition with the name of its feature dataset, empty when the class is
 * in none.
 */
using ArcGIS.Core.Data;
namespace arcgispro_dotnet.Class
{
  public class FeatureDefinitionRecord
  {
    public FeatureClassDefinition FeatureClassDefinition { get; set; } = null;
    public string DatasetName { get; set; } = "";
  }
}
