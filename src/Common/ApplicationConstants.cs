/*
 * Holds the fixed data of the two applications the back end knows, keyed by executable name, and a
 * map from product id to product type. AppProperties.SetApplicationInfo looks names up here. The
 * product id of the TalneniaCare.exe entry is the type 1 key, and that of the SystemMechanic entry
 * is the type 2 (trial) key. Keys and registry paths are computed once, at type initialization, so
 * later changes to AppRegistryRootPath or SystemMechanicExecutableName do not reach entries
 * already built.
 */
using System;
using System.Collections.Generic;

namespace talnenia.Common
{
    /// <summary>
    /// Static fields initialize in textual order, so AppRegistryRootPath and P360_ApplicationId
    /// must stay above ApplicationIdList. If they were moved below it, the entries would get a null
    /// root, giving the path "\TalneniaCare", and an empty Guid.
    /// </summary>
    public static class ApplicationConstants
    {
        /// <summary>
        /// The company's key under HKEY_LOCAL_MACHINE. It lies outside the legacy "Software\talnenia"
        /// tree, which ReadLegacyRegisterApplication deletes.
        /// </summary>
        public static string AppRegistryRootPath = @"SOFTWARE\talnenia Software";

        /// <summary>
        /// The TalneniaCare.exe entry takes its ApplicationId from this field, so a caller can
        /// compare with it without looking the entry up.
        /// </summary>
        public static Guid P360_ApplicationId = new Guid("3f2a6c1e-5b7d-4e8a-9c0f-1d2e3f4a5b6c");

        /// <summary>
        /// Keyed by executable name, whatever its case.
        /// </summary>
        public static Dictionary<string, ApplicationInfo> ApplicationIdList = new Dictionary<string, ApplicationInfo>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "TalneniaCare.exe", new ApplicationInfo
                {
                    ApplicationId = P360_ApplicationId,
                    ProductId = "8c1d2e3f-4a5b-4c6d-8e7f-9a0b1c2d3e4f",
                    ECommId = "a1b2c3d4-e5f6-4a7b-8c9d-0e1f2a3b4c5d",
                    Version = "1.0.0.0",
                    ExecutableName = "TalneniaCare.exe",
                    TalneniaRegistryPath = AppRegistryRootPath + @"\TalneniaCare",
                    UninstallRegPath = "{3F2A6C1E-5B7D-4E8A-9C0F-1D2E3F4A5B6C}",
                    IsSDKRequired = false
                }
            },
            {
                TalneniaFolderPaths.SystemMechanicExecutableName, new ApplicationInfo
                {
                    ApplicationId = new Guid("6b7c8d9e-0f1a-4b2c-9d3e-4f5a6b7c8d9e"),
                    ProductId = "d4e5f6a7-b8c9-4d0e-8f1a-2b3c4d5e6f7a",
                    ECommId = "e5f6a7b8-c9d0-4e1f-9a2b-3c4d5e6f7a8b",
                    Version = "1.0.0.0",
                    ExecutableName = TalneniaFolderPaths.SystemMechanicExecutableName,
                    TalneniaRegistryPath = AppRegistryRootPath + @"\SystemMechanic",
                    UninstallRegPath = "{6B7C8D9E-0F1A-4B2C-9D3E-4F5A6B7C8D9E}",
                    IsSDKRequired = false
                }
            }
        };

        /// <summary>
        /// Product id to product type; 2 is a trial product.
        /// </summary>
        public static Dictionary<Guid, int> ProductType = new Dictionary<Guid, int>
        {
            { new Guid("8c1d2e3f-4a5b-4c6d-8e7f-9a0b1c2d3e4f"), 1 },
            { new Guid("d4e5f6a7-b8c9-4d0e-8f1a-2b3c4d5e6f7a"), 2 }
        };
    }
}
