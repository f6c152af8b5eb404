/*
 * Keeps process-wide state in static fields, each read and replaced through a matching static
 * property: board ID, project hex file, project options, target board and debugger.
 */
using UsbRfKitLib;

internal class Globals {
    private static string      defaultBoardID;
    private static string      projectHexFile;
    private static Options     projectOptions;
    private static MasterBoard targetBoard;
    private static PmaDebugger debugger;

    /// <summary>
    /// Private so the class is never instantiated; callers use the static members.
    /// </summary>
    private Globals() { }

    public static string DefaultBoardID {
        get         {
            return defaultBoardID;
        }

        set         {
            defaultBoardID = value;
        }
    }

    public static string ProjectHexFile {
        get         {
            // An unset path reads as an empty string rather than null.
            if (projectHexFile == null) {
                return "";
            }
            return projectHexFile;
        }

        set         {
            projectHexFile = value;
        }
    }

    public static Options ProjectOptions {
        get         {
            // While nothing is assigned, each read returns a new Options.Default, so edits made to
            // it are lost unless it is assigned back.
            if (projectOptions == null) {
                return Options.Default;
            }
            return projectOptions;
        }

        set         {
            projectOptions = value;
        }
    }

    public static MasterBoard TargetBoard {
        get         {
            return targetBoard;
        }

        set         {
            targetBoard = value;
        }
    }

    public static PmaDebugger Debugger {
        get         {
            return debugger;
        }

        set         {
            debugger = value;
        }
    }
}
