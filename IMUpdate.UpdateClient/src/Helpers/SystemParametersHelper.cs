/*
 * Defines the known Integration Manager system parameters as shared static descriptors, each with
 * a key equal to its field name, a string data type and a description.
 */
using VALRITO.Models.Update.IM.Config;

namespace IMUpdate.UpdateClient.Helpers
{
    /// <summary>
    /// Has only static fields, so callers use the class name without creating an instance, and each
    /// descriptor is built once when the type is initialized.
    /// </summary>
    public class SystemParametersHelper
    {
        /// <summary>
        /// readonly fixes only the field's reference. The properties are set through an object
        /// initializer, so they stay writable on the one shared instance that every caller sees.
        /// </summary>
        public static readonly SystemParameter SearchFieldExpressionTypesPluginFolder = new SystemParameter { Key = "SearchFieldExpressionTypesPluginFolder", DataType = "string", Description = "The folder for SearchFieldExpressionTypes plugins used by Logging Service" };
        public static readonly SystemParameter AlarmPluginsFolder = new SystemParameter { Key = "AlarmPluginsFolder", DataType = "string", Description = "The folder for Alarm plugins used by Monitoring Service" };
        public static readonly SystemParameter Version = new SystemParameter { Key = "Version", DataType = "string", Description = "The current installed version of Integration Manager" };
        public static readonly SystemParameter CustomerName = new SystemParameter { Key = "CustomerName", DataType = "string", Description = "Name of customer to which Integration Manager is licensed to" };
        public static readonly SystemParameter EnvironmentName = new SystemParameter { Key = "EnvironmentName", DataType = "string", Description = "In the environment this instance of Integration Manager is used, usually Prod/Test/QA or Dev" };
        public static readonly SystemParameter ProductKey = new SystemParameter { Key = "ProductKey", DataType = "string", Description = "The product key for Integration Manager received during registration or purchase" };
        /// <summary>
        /// By its description, this path is needed only for automatic creation of IMLog databases.
        /// </summary>
        public static readonly SystemParameter SqlPackageExecutable = new SystemParameter { Key = "SqlPackageExecutable", DataType = "string", Description = "Path to SqlPackage.exe. This is required in order for Integration Manager to create IMLog databases automatically" };
        public static readonly SystemParameter ProductArtifactsPath = new SystemParameter { Key = "ProductArtifactsPath", DataType = "string", Description = "Value providing the addresses to each and every artifact to receive information" };
        /// <summary>
        /// The description lists {year}, {month} and {day} as the variables allowed in the name
        /// pattern.
        /// </summary>
        public static readonly SystemParameter LogDatabaseName = new SystemParameter { Key = "LogDatabaseName", DataType = "string", Description = "The name pattern of IMLog databases used when automatically created. Available are variables are {year}, {month} and {day}" };
    }
}
