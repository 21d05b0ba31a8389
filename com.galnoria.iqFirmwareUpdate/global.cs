global using System;
global using System.Linq;
global using System.Text;
global using System.Text.RegularExpressions;

global using System.Collections;
global using System.Collections.Generic;
global using System.Runtime.InteropServices;

global using static System.String;
