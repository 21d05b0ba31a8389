global using System;
global using System.Linq;
global using System.Text;
global using System.Text.RegularExpressions;

global using System.Collections;
global using System.Collections.Generic;
global using System.Runtime.InteropServices;

global using com.galnoria.iqFirmwareUpdate.Shared.Types;

global using static com.galnoria.iqFirmwareUpdate.Files.Hex.SRecord.Record;
global using static System.String;
