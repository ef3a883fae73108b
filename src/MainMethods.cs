/*
 * Bridges to another desktop program through UI Automation and Win32 window enumeration, reading
 * payment fields from its screen and writing posted results back. The public methods take loosely
 * typed input and build a PaymentSchema, plus a PaymentPayload when posting, then issue one read
 * or write per schema path. Each path call finds the target process in the current session on its
 * own, picks a visible titled window by title prefix or substring, preferring the one nearest the
 * top of the Z-order, and then locates the control by an automation-ID path and uses its
 * ValuePattern. A PanicException from process or window lookup escapes to the caller, while other
 * lookup failures become an empty string or false. ListProcesses, ListWindows, ListFormFields and
 * GetFormFieldPath expose the same machinery so screen fields can be mapped to paths.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace UniversalIntegrator
{
    /// <summary>
    /// Holds no fields, so there is no state between calls: every call enumerates processes and
    /// windows again, and results reflect the screen at that moment.
    /// </summary>
    public class MainMethods
    {
        /// <summary>
        /// Callback shape for EnumThreadWindows. It receives each top-level window of the thread,
        /// and returning true keeps the enumeration going.
        /// </summary>
        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Enumerates the non-child windows owned by one thread. Both window listings below call it
        /// once for each thread of the target process.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        /// <summary>
        /// Takes the handle as an int here, so callers convert their IntPtr with ToInt32 before
        /// calling.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(int hWnd);

        /// <summary>
        /// Copies at most size minus one characters plus a terminator, so the 256-capacity builders
        /// below cap titles at 255 characters.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetWindowText(int hWnd, StringBuilder title, int size);

        /// <summary>
        /// Called from GetZOrder with command 3 to step to the window above; it returns zero once
        /// there is none.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);


        /// <summary>
        /// Returns the AutomationElement of the window handle provide else null.
        /// </summary>
        /// <param name="hwnd">Window handle to get the AutomationElement for.</param>
        /// <returns>The AutomationElement found else null.</returns>
        private AutomationElement GetAutomationElementForWindowHandle(IntPtr hwnd)
        {
            // The cache request has to be active while FromHandle runs, so that Name and
            // AutomationId are fetched together and can be read from Cached. Reads through Current
            // still query the live element.
            CacheRequest myCacheRequest = new CacheRequest();

            myCacheRequest.Add(AutomationElement.NameProperty);
            myCacheRequest.Add(AutomationElement.AutomationIdProperty);
            using (myCacheRequest.Activate())
            {
                return AutomationElement.FromHandle(hwnd);
            }
        }

        /// <summary>
        /// Returns a list of running processes in the user session.
        /// </summary>
        /// <returns>A list of Process objects.</returns>

        private async Task<List<Process>> GetRunningProcesses()
        {
            // Only processes in this process's own session are kept, so programs in other users'
            // sessions never match by name or ID.
            int currentSessionID = Process.GetCurrentProcess().SessionId;

            // The list is sorted by process name. GetWinInfo takes the first name match in this
            // order.
            return Process.GetProcesses()
                .Where(e => e.SessionId == currentSessionID)
                .OrderBy(e => e.ProcessName)
                .ToList();
        }

        /// <summary>
        /// Returns the Process with the specified process ID.
        /// </summary>
        /// <param name="processId">The ID of the process to find.</param>
        /// <returns>The Process with the specified process ID.</returns>
        /// <exception cref="Exception">Thrown if no process is found with the specified ID, or if multiple processes are found with the same ID.</exception>

        private async Task<Process> GetProcess(int processId)
        {
            // Filters the session-limited list, so an ID that belongs to another session also
            // counts as not found.
            List<Process> processes = (await GetRunningProcesses())
                .Where(p => p.Id == processId).ToList();
            if (!processes.Any())
            {
                throw new Exception($"No processes found with the ID '{processId}'.");
            }
            else if (processes.Count > 1)
            {
                throw new Exception($"Multiple processes found with the ID '{processId}'. Please specify a unique process ID.");
            }

            return processes.First();
        }

        /// <summary>
        /// Returns the path of the descendant element with the specified automation ID.
        /// </summary>
        /// <param name="targetTreeViewElement">The target tree view element to search for the descendant element.</param>
        /// <param name="automationID">The automation ID of the descendant element to find.</param>
        /// <param name="path">The path of the descendant element.</param>
        /// <returns>The path of the descendant element.</returns>
        private async Task<String> GetPathOfDescendantWithAutomationID(AutomationElement targetTreeViewElement, String automationID, String path = "")
        {
            // Direct children are checked first, so a match one level down wins over deeper ones.
            // The result then ends with the target's own segment, for example txtAmount[Edit].
            AutomationElement foundChild = targetTreeViewElement.FindFirst(
                TreeScope.Children,
                new PropertyCondition(AutomationElement.AutomationIdProperty, automationID)
            );
            if (foundChild != null)
            {
                return path
                    + automationID + "["
                    + foundChild.Current.ControlType.ProgrammaticName.Replace("ControlType.", "")
                    + "]";
            }

            // Only children of these control types are descended into. Children of any other type
            // are never searched.
            Condition cond = new OrCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Calendar),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.CheckBox),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Custom),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataGrid),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataItem),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Group),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Header),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.HeaderItem),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Hyperlink),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Image),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Menu),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuBar),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuItem),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Pane),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ProgressBar),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.RadioButton),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ScrollBar),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Separator),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Slider),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Spinner),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.SplitButton),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.StatusBar),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Tab),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Table),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Thumb),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TitleBar),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ToolBar),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ToolTip),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Tree),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TreeItem),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)
            );

            AutomationElementCollection automationElements = targetTreeViewElement.FindAll(TreeScope.Children, cond);
            foreach (AutomationElement automationElement in automationElements)
            {
                // Depth-first search: each child appends its own Id[Type]/ to the path before
                // recursing. For a window holding pane main, which holds edit txtAmount, the root
                // misses, recursion into main finds it, and the result is
                // main[Pane]/txtAmount[Edit]. A pane with an empty ID contributes just [Pane]/.
                String fullpath = await GetPathOfDescendantWithAutomationID(
                    automationElement,
                    automationID,
                    path + automationElement.Current.AutomationId + "["
                        + automationElement.Current.ControlType.ProgrammaticName.Replace("ControlType.", "") + "]/"
                );
                // An empty result means that subtree had no match, so the loop moves on to the
                // next sibling. The first non-empty result wins.
                if (fullpath.Length > 0)
                {
                    return fullpath;
                }
            }
            // An empty string, not null, signals not found, both to callers and to the recursion
            // level above.
            return "";
        }

        /// <summary>
        /// Finds a descendant element with the specified automation ID within the target tree view element.
        /// </summary>
        /// <param name="targetTreeViewElement">The tree view element to search within.</param>
        /// <param name="automationID">The automation ID of the descendant element to find.</param>
        /// <param name="path">The path of the target tree view element.</param>
        /// <returns>The descendant element with the specified automation ID, or null if not found.</returns>
        private AutomationElement FindDescendantWithAutomationID(AutomationElement targetTreeViewElement, String automationID, String path = "")
        {
            // Null input returns null. This also ends the recursion when an earlier path step
            // found nothing.
            if (targetTreeViewElement == null)
            {
                return null;
            }

            AutomationElement targetTreeViewItemElement = null;
            AutomationElement foundTarget = targetTreeViewElement;
            // A slash marks a multi-step path. Each segment is looked up, through a recursive
            // call, under the element found for the previous segment.
            if (automationID.Contains("/"))
            {
                // StringSplitOptions.None keeps empty segments, so a doubled or trailing slash
                // produces an empty ID to look up.
                String[] automationIDArr = automationID.Split(new string[] { "/" }, StringSplitOptions.None);

                int stepCount = 0;
                foreach (String tmpAutomationID in automationIDArr)
                {
                    stepCount++;
                    // If an earlier step found nothing, null is returned at once and the
                    // whole-string fallback below is skipped.
                    if (foundTarget == null)
                    {
                        return null;
                    }

                    // A segment that is exactly [Pane] stands for a pane without an automation ID.
                    // Every child pane of the current element is then tried with the rest of the
                    // path.
                    if (tmpAutomationID == "[Pane]")
                    {
                        String subPath = "";
                        // stepCount is already one past the current segment's index, so this joins
                        // only the remaining segments. For [Pane]/a/b at step 1 the sub-path is
                        // a/b.
                        for (int i = stepCount; i < automationIDArr.Count(); i++)
                        {
                            subPath = subPath + (subPath.Length > 0 ? "/" : "") + automationIDArr[i];
                        }

                        AutomationElementCollection panes = foundTarget.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Pane));
                        foreach (AutomationElement pane in panes)
                        {
                            // The first pane whose subtree resolves the sub-path supplies the
                            // result.
                            targetTreeViewItemElement = FindDescendantWithAutomationID(pane, subPath, "");
                            if (targetTreeViewItemElement != null)
                            {
                                break;
                            }
                        }
                        // The remaining segments were already handled by the sub-path search, so
                        // the loop stops here.
                        stepCount = automationIDArr.Length;
                        break;
                    }
                    // Each plain segment is resolved with this same method, so it may be found as
                    // a direct child or further down through panes.
                    foundTarget = FindDescendantWithAutomationID(foundTarget, tmpAutomationID, "");
                    // Only the element found for the last segment becomes the result. Intermediate
                    // ones just anchor the next step.
                    if (stepCount == automationIDArr.Length)
                    {
                        targetTreeViewItemElement = foundTarget;
                    }
                }
            }

            if (targetTreeViewItemElement != null)
            {
                return targetTreeViewItemElement;
            }

            // Fallback, and the only route for an ID without a slash: look among direct children
            // for an automation ID equal to the whole string.
            AutomationElement foundChild = targetTreeViewElement.FindFirst(
                TreeScope.Children,
                new PropertyCondition(AutomationElement.AutomationIdProperty, automationID)
            );

            if (foundChild != null)
            {
                targetTreeViewItemElement = foundChild;
            }
            else
            {
                if (automationID.Contains("/"))
                {
                    // A path that could not be followed step by step is reduced to its last
                    // segment. For example, outer/txtAmount is searched as txtAmount.
                    String[] automationIDArr = automationID.Split(new string[] { "/" }, StringSplitOptions.None);
                    automationID = automationIDArr[automationIDArr.Length - 1];
                }
                // The recursion continues only through Pane children, so a single ID nested under
                // other container types is not reached by this search.
                AutomationElementCollection panes = targetTreeViewElement.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Pane));
                foreach (AutomationElement pane in panes)
                {
                    // The path argument only grows and is passed down. It has no effect on which
                    // element is returned.
                    AutomationElement tmp = FindDescendantWithAutomationID(pane, automationID, path + pane.Current.AutomationId + "/");
                    if (tmp != null)
                    {
                        targetTreeViewItemElement = tmp;
                        break;
                    }
                }
            }

            return targetTreeViewItemElement;
        }

        /// <summary>
        /// Gets the value of the specified control element.
        /// </summary>
        /// <param name="elementNode">The control element.</param>
        /// <returns>The value of the control element.</returns>
        private string GetControlValue(AutomationElement elementNode)
        {
            object patternObj;
            string val = "";
            // A control without ValuePattern yields an empty string rather than an error.
            if (elementNode.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
            {
                val = ((ValuePattern)patternObj).Current.Value;
            }
            return val;
        }

        /// <summary>
        /// Sets the value of a control element.
        /// </summary>
        /// <param name="elem">The control element.</param>
        /// <param name="val">The value to set.</param>
        /// <returns>True if the value is set successfully, false otherwise.</returns>
        private bool SetControlValue(AutomationElement elem, string val)
        {
            bool result = false;
            object patternObj;
            if (elem != null)
            {
                // A null element or one without ValuePattern reports false.
                if (elem.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                {
                    ValuePattern valuePattern = patternObj as ValuePattern;
                    // SetValue throws for read-only or disabled controls. That exception leaves
                    // this method, and the schema overload turns it into false.
                    valuePattern.SetValue(val);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the value of a control element.
        /// </summary>
        /// <param name="schema">The payment schema.</param>
        /// <param name="path">The payment schema path.</param>
        /// <param name="value">The value to set.</param>
        /// <returns>True if the value is set successfully, false otherwise.</returns>
        private async Task<bool> SetControlValue(PaymentSchema schema, PaymentSchemaPath path, string value)
        {
            try
            {
                // A schema field with no path counts as unsuccessful, not as an error.
                if (path == null)
                {
                    return false;
                }
                string globalTitlePrefix = schema.WindowTitlePrefix ?? String.Empty;

                WinInfo windowInfo = null;
                // Window choice runs in order: the path's own title prefix, otherwise its title
                // substring, and if neither yields a window, the schema-wide prefix. An empty
                // schema prefix accepts any visible titled window of the process.
                if (path.StartsWith != null && path.StartsWith.Length > 0)
                {
                    windowInfo = await GetWinInfo(schema.ProcessName, path.StartsWith);
                }
                else if (path.Contains != null && path.Contains.Length > 0)
                {
                    windowInfo = await GetWinInfo(schema.ProcessName, path.Contains, true);
                }
                if (windowInfo == null || !windowInfo.HasValue())
                {
                    windowInfo = await GetWinInfo(schema.ProcessName, globalTitlePrefix);
                }

                if (windowInfo == null)
                {
                    // PanicException is the one failure that gets past the catch below, so it ends
                    // the whole post.
                    throw new PanicException("No window found for the specified criteria.");
                }
                // A null location, or a window-title location compared without regard to case,
                // writes nothing and leads to the final false.
                if (path.Location != null && path.Location.ToLower() != "windowtitle")
                {
                    AutomationElement targetElement = null;
                    // UI Automation work runs on thread-pool threads through Task.Run. Exceptions
                    // thrown inside resurface at the await and reach the catch.
                    await Task.Run(() =>
                    {
                        AutomationElement targetElementTemp = GetAutomationElementForWindowHandle(new IntPtr(windowInfo.WindowHandle));
                        if (targetElementTemp == null)
                        {
                            throw new Exception("Target element not found for window handle: " + windowInfo.WindowHandle.ToString());
                        }
                        targetElement = targetElementTemp;
                    });
                    AutomationElement element = null;
                    await Task.Run(() =>
                    {
                        // path.Path is resolved with FindDescendantWithAutomationID's slash and
                        // [Pane] rules, starting from the window's root element.
                        AutomationElement elementTemp = FindDescendantWithAutomationID(targetElement, path.Path, "");
                        if (elementTemp == null)
                        {
                            throw new Exception("Element not found with the specified path: " + path.Path);
                        }
                        element = elementTemp;
                    });
                    return SetControlValue(element, value);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing element or a rejected SetValue, is reported
                // as false instead of an exception.
                if (ex is PanicException)
                {
                    throw ex;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the control value based on the specified schema and path.
        /// </summary>
        /// <param name="schema">The payment schema.</param>
        /// <param name="path">The payment schema path.</param>
        /// <returns>The control value as a string.</returns>
        private async Task<string> GetControlValue(PaymentSchema schema, PaymentSchemaPath path)
        {
            try
            {
                // A schema field without a path reads as an empty string.
                if (path == null)
                {
                    return string.Empty;
                }

                string globalTitlePrefix = schema.WindowTitlePrefix ?? String.Empty;
                WinInfo windowInfo = null;
                if (path.StartsWith != null && path.StartsWith.Length > 0)
                {
                    windowInfo = await GetWinInfo(schema.ProcessName, path.StartsWith);
                }
                else if (path.Contains != null && path.Contains.Length > 0)
                {
                    windowInfo = await GetWinInfo(schema.ProcessName, path.Contains, true);
                }

                if (windowInfo == null || !windowInfo.HasValue())
                {
                    windowInfo = await GetWinInfo(schema.ProcessName, globalTitlePrefix);
                }

                // A window-title location returns the chosen window's caption instead of a control
                // value. A null location is not a title location here, so it continues to the
                // element lookup.
                if (path.Location != null && path.Location.ToLower() == "windowtitle")
                {
                    // Any exception other than PanicException, including one raised when no window
                    // matched, is turned into an empty string by the catch.
                    return windowInfo.WindowText;
                }

                AutomationElement targetElement = null;
                await Task.Run(() =>
                {
                    targetElement = GetAutomationElementForWindowHandle(new IntPtr(windowInfo.WindowHandle));
                });
                if (targetElement == null)
                {
                    throw new Exception("Target element not found for window handle: " + windowInfo.WindowHandle.ToString());
                }

                AutomationElement element = null;
                await Task.Run(() =>
                {
                    element = FindDescendantWithAutomationID(targetElement, path.Path, "");
                });


                // An element that is not found reads as an empty string, the same as a control
                // without ValuePattern.
                if (element != null)
                {
                    return GetControlValue(element);
                }
            }
            catch (Exception ex)
            {
                if (ex is PanicException)
                {
                    throw ex;
                }
                return "";
            }

            return "";
        }

        /// <summary>
        /// Retrieves payment information asynchronously.
        /// </summary>
        /// <param name="schema">The payment schema.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation. The task result contains the payment information.</returns>
        private async Task<PaymentInfo> GetPaymentInfo(PaymentSchema schema)
        {
            // All six reads are started here before anything is awaited, so they run concurrently,
            // each enumerating processes and windows separately.
            List<Task<string>> tasks = new List<Task<string>>
            {
                GetControlValue(schema, schema.ChartNumberPath),
                GetControlValue(schema, schema.FirstNamePath),
                GetControlValue(schema, schema.LastNamePath),
                GetControlValue(schema, schema.CellphonePath),
                GetControlValue(schema, schema.EmailPath),
                GetControlValue(schema, schema.AmountPath)
            };

            // WhenAll returns results in input order, so results[i] always matches the i-th read
            // above. If any read throws PanicException, the await rethrows it and no PaymentInfo
            // is built.
            string[] results = await Task.WhenAll(tasks);

            // Cellphone and Email are read here, but SetPaymentInfo never writes them back.
            return new PaymentInfo
            {
                ChartNumber = results[0],
                FirstName = results[1],
                LastName = results[2],
                Cellphone = results[3],
                Email = results[4],
                Amount = ParseAmount(results[5])
            };
        }

        /// <summary>
        /// Parses the amount string and returns the parsed decimal value.
        /// </summary>
        /// <param name="amountStr">The amount string to parse.</param>
        /// <returns>The parsed decimal value if successful, otherwise returns 0.</returns>
        private decimal ParseAmount(string amountStr)
        {
            // Strips dollar signs and thousands commas, then parses with the current culture.
            // $1,234.50 becomes 1234.50, while an empty or non-numeric field gives 0 instead of an
            // error.
            return decimal.TryParse(amountStr.Replace("$", "").Replace(",", ""), out decimal result) ? result : decimal.Zero;
        }

        /// <summary>
        /// Sets the payment information based on the provided schema and payload.
        /// </summary>
        /// <param name="schema">The payment schema.</param>
        /// <param name="payload">The payment payload.</param>
        /// <returns>True if the payment information is successfully set; otherwise, false.</returns>
        private async Task<bool> SetPaymentInfo(PaymentSchema schema, PaymentPayload payload)
        {
            // Five writes run in parallel on the thread pool. TransactionIdPath is only ever
            // written, never read.
            var tasks = new List<Task<bool>>
            {
                Task.Run(async () => await SetControlValue(schema, schema.AmountPath, payload.Amount)),
                Task.Run(async () => await SetControlValue(schema, schema.ChartNumberPath, payload.ChartNumber)),
                Task.Run(async () => await SetControlValue(schema, schema.FirstNamePath, payload.FirstName)),
                Task.Run(async () => await SetControlValue(schema, schema.LastNamePath, payload.LastName)),
                Task.Run(async () => await SetControlValue(schema, schema.TransactionIdPath, payload.TransactionId))
            };

            bool[] results = await Task.WhenAll(tasks);
            // Returns true only when every write reported true. Only an exception, such as a
            // PanicException from window lookup, stops this from completing.
            return results.All(result => result);
        }

        /// <summary>
        /// Gets the window information for a specified process name and window title.
        /// </summary>
        /// <param name="processName">The name of the process.</param>
        /// <param name="titlePrefix">The window title.</param>
        /// <param name="contains">Indicates if the window title contains the specified window title.</param>
        /// <returns>The window information if found; otherwise, null.</returns>
        private async Task<WinInfo> GetWinInfo(string processName, string titlePrefix, bool? contains = false)
        {
            var processList = await GetRunningProcesses();
            Process process = null;
            // Takes the first process, in GetRunningProcesses' name order, whose name matches
            // without regard to case. Any other processes with the same name are never considered.
            foreach (Process p in processList)
            {
                if (p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                {
                    process = p;
                    break;
                }
            }
            if (process == null)
            {
                // PanicException, unlike the plain exceptions elsewhere, passes through the path
                // methods' catch blocks to the caller.
                throw new PanicException($"No processes found with the name '{processName}'.");
            }

            List<WinInfo> windowList = new List<WinInfo>();
            // Windows are gathered across every thread of the process, because each thread owns
            // its own top-level windows.
            foreach (ProcessThread thread in process.Threads)
            {
                EnumThreadWindows(thread.Id, (hWnd, lParam) =>
                {
                    // Only visible windows with a non-empty title are candidates.
                    if (IsWindowVisible(hWnd.ToInt32()))
                    {
                        StringBuilder title = new StringBuilder(256);
                        GetWindowText(hWnd.ToInt32(), title, title.Capacity);

                        if (!String.IsNullOrEmpty(title.ToString()))
                        {
                            if (titlePrefix != null && titlePrefix.Length > 0)
                            {
                                // Matching ignores case. Prefix patient matches Patient Ledger,
                                // and when contains is true, Edit Patient also matches. Returning
                                // true skips this window but keeps the enumeration going.
                                if (!title.ToString().ToLower().StartsWith(titlePrefix.ToLower()))
                                {
                                    if (contains == null || contains != true || !title.ToString().ToLower().Contains(titlePrefix.ToLower()))
                                        return true;
                                }
                            }
                            // Each accepted window costs one UI Automation lookup to record its
                            // automation ID and class name.
                            AutomationElement targetElement = GetAutomationElementForWindowHandle(hWnd);
                            windowList.Add(new WinInfo
                            {
                                WindowText = title.ToString(),
                                WindowHandle = hWnd.ToInt32(),
                                AutomationId = targetElement.Current.AutomationId ?? string.Empty,
                                ClassName = targetElement.Current.ClassName ?? string.Empty
                            });
                        }
                    }
                    return true;
                }, IntPtr.Zero);
            }

            // Among the matches, the window with the lowest GetZOrder count, meaning the fewest
            // windows above it, is chosen. No matches gives null, which callers treat as no window
            // found.
            return windowList.Count > 0 ? windowList.OrderBy(w => GetZOrder(new IntPtr(w.WindowHandle))).First() : null;
        }

        /// <summary>
        /// Gets the Z-order of a window.
        /// </summary>
        /// <param name="hWnd">The handle of the window.</param>
        /// <returns>The Z-order of the window.</returns>
        private int GetZOrder(IntPtr hWnd)
        {
            try
            {
                // Counts this window plus every window above it. A window with two windows above
                // it gets 3, so a smaller number means nearer the top.
                int zOrder = 0;
                IntPtr temp = hWnd;
                while (temp != IntPtr.Zero)
                {
                    zOrder++;
                    temp = GetWindow(temp, 3); // GW_HWNDPREV
                }
                return zOrder;
            }
            catch
            {
                // Any exception yields 0, which sorts that window ahead of all the others.
                return 0;
            }
        }

        /// <summary>
        /// Lists the processes.
        /// </summary>
        /// <param name="input">The input parameter.</param>
        /// <returns>A list of process names and IDs.</returns>
        public async Task<object> ListProcesses(object input)
        {
            // The input is ignored. The list follows GetRunningProcesses' session filter and name
            // order.
            List<WinProcess> processNames = new List<WinProcess>();
            List<Process> processList = await GetRunningProcesses();
            foreach (Process process in processList)
            {
                processNames.Add(new WinProcess { Name = process.ProcessName, Id = process.Id });
            }
            return processNames;
        }

        /// <summary>
        /// Gets the path of a form field.
        /// </summary>
        /// <param name="input">The input object containing the window handle and automation ID.</param>
        /// <returns>The path of the form field.</returns>
        public async Task<object> GetFormFieldPath(object input)
        {
            // Expects a dictionary with windowHandle, whose text must be an integer, and
            // automationId. A missing key or non-numeric handle throws.
            var payload = (IDictionary<string, object>)input;
            int windowHandle = int.Parse(payload["windowHandle"].ToString());
            string automationId = payload["automationId"].ToString();
            AutomationElement targetElement = GetAutomationElementForWindowHandle(new IntPtr(windowHandle));
            // Returns the Id[Type]/... path built by the search, or an empty string when no
            // descendant has that ID.
            return await GetPathOfDescendantWithAutomationID(targetElement, automationId);
        }

        /// <summary>
        /// Lists the form fields of a window.
        /// </summary>
        /// <param name="input">The input object containing the window handle.</param>
        /// <returns>A list of <see cref="WinFormField"/> objects representing the form fields.</returns>
        public async Task<object> ListFormFields(object input)
        {
            // The input's text form must be an integer window handle, otherwise int.Parse throws.
            int windowHandle = int.Parse(input.ToString());
            AutomationElement targetElement = GetAutomationElementForWindowHandle(new IntPtr(windowHandle));
            var formFields = new List<WinFormField>();
            Condition cond = new OrCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.CheckBox),
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox)
                );

            // Searches the whole subtree, not just children, for edit, check box and combo box
            // controls.
            AutomationElementCollection descendants = targetElement.FindAll(TreeScope.Descendants, cond);
            foreach (AutomationElement child in descendants)
            {
                // Fields without an automation ID are left out, since the lookups in this class
                // locate controls by ID.
                if (child.Current.AutomationId.Length > 0)
                {
                    var label = "";
                    try
                    {
                        // The label is the name of the element that labels this control. Any error
                        // while reading it leaves the label empty.
                        if (child.Current.LabeledBy != null)
                            label = child.Current.LabeledBy.Current.Name;
                    }
                    catch (Exception)
                    {
                    }

                    var value = "";
                    object valuePatternObj;
                    // Value is read through ValuePattern, so a control that lacks it is listed
                    // with an empty value.
                    if (child.TryGetCurrentPattern(ValuePattern.Pattern, out valuePatternObj))
                    {
                        value = ((ValuePattern)valuePatternObj).Current.Value;
                    }

                    formFields.Add(new WinFormField()
                    {
                        AutomationId = child.Current.AutomationId,
                        Label = label,
                        Value = value,
                        Type = child.Current.ControlType.ProgrammaticName.Replace("ControlType.", "")
                    });
                }
            }
            return formFields;
        }

        /// <summary>
        /// Lists the windows for a given process.
        /// </summary>
        /// <param name="input">The input object containing the process ID.</param>
        /// <returns>A list of window information.</returns>
        public async Task<object> ListWindows(object input)
        {
            // GetProcess throws when the ID is not in this session's process list.
            int processId = int.Parse(input.ToString());
            Process process = await GetProcess(processId);
            List<WinInfo> windowList = new List<WinInfo>();
            foreach (ProcessThread thread in process.Threads)
            {
                // Uses the same enumeration as GetWinInfo but without a title filter. It returns
                // every visible titled top-level window of the process in enumeration order, not
                // Z-order.
                EnumThreadWindows(thread.Id, (hWnd, lParam) =>
                {
                    if (IsWindowVisible(hWnd.ToInt32()))
                    {
                        StringBuilder title = new StringBuilder(256);
                        GetWindowText(hWnd.ToInt32(), title, title.Capacity);

                        if (IsWindowVisible(hWnd.ToInt32()) && !string.IsNullOrEmpty(title.ToString()))
                        {
                            AutomationElement targetElement = GetAutomationElementForWindowHandle(hWnd);
                            windowList.Add(new WinInfo
                            {
                                WindowText = title.ToString(),
                                WindowHandle = hWnd.ToInt32(),
                                AutomationId = targetElement.Current.AutomationId ?? string.Empty,
                                ClassName = targetElement.Current.ClassName ?? string.Empty
                            });
                        }
                    }
                    return true;
                }, IntPtr.Zero);
            }
            return windowList;
        }

        /// <summary>
        /// Receives a payment based on the provided input.
        /// </summary>
        /// <param name="input">The input object.</param>
        /// <returns>The payment information.</returns>
        public async Task<object> ReceivePayment(object input)
        {
            // Casting to dynamic lets the PaymentSchema constructor overload be chosen at run time
            // from the input's actual type.
            PaymentSchema schema = new PaymentSchema((dynamic)input);
            // No PanicException is caught here, so a missing process or window reaches the caller.
            return await GetPaymentInfo(schema);
        }

        /// <summary>
        /// Posts a payment based on the provided input.
        /// </summary>
        /// <param name="input">The input containing the payment schema and payload.</param>
        /// <returns>True if the payment is successfully posted, false otherwise.</returns>
        public async Task<object> PostPayment(object input)
        {
            // Expects the keys paymentSchema and paymentPayload. Each value's string form is
            // handed to the matching constructor.
            var settings = (IDictionary<string, object>)input;
            PaymentSchema schema = new PaymentSchema(settings["paymentSchema"].ToString());
            PaymentPayload payload = new PaymentPayload(settings["paymentPayload"].ToString());
            // False when any field write returned false.
            return await SetPaymentInfo(schema, payload);
        }
    }
}
