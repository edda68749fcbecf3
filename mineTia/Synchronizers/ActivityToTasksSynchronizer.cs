using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Exception = System.Exception;
using TaskItem = Microsoft.Office.Interop.Outlook.TaskItem;

namespace mineTia.Synchronizers
{
    /// <summary>
    /// Mirrors a list of activities into one Outlook task folder, linking each task to its activity
    /// through the stored Vertec id user property.
    /// </summary>
    class ActivityToTasksSynchronizer : SynchronizerBase
    {
        private readonly MAPIFolder _tasksFolder;
        private readonly ConfigObject _config;
        private readonly List<talriVel.MailConnector.SharedDTOs.Activity> _vertecActivitites;

        public ActivityToTasksSynchronizer(List<talriVel.MailConnector.SharedDTOs.Activity> activities, MAPIFolder tasksFolder, ConfigObject config)
        {
            _tasksFolder = tasksFolder;
            _vertecActivitites = activities;
            _config = config;
        }

        public SyncResult Synchronize()
        {
            // Creation, modification and deletion are all enabled here; the flags only exist on
            // the private method.
            return SynchronizeActivitiesFromVertecToOutlook(true, true, true);
        }

        /// <summary>
        /// Activities and tasks are matched by activity Id; RecordsProcessed counts activities, not
        /// tasks.
        /// </summary>
        private SyncResult SynchronizeActivitiesFromVertecToOutlook(bool createItems, bool modifyItems, bool deleteItems)
        {
            var synchronizeResult = new SyncResult();

            // Alle Aktivitäten im Outlook Aufgaben Ordner vorbereiten
            // das heisst für jede Vertec Aktivität eine Aufgabe im TasksFolder Erstellen, wenn noch keine vorhanden ist
            synchronizeResult.RecordsProcessed = _vertecActivitites.Count;

            var preparedOutlookTaskItems = PrepareOutlookTaskItems();

            foreach (var vertecActivity in _vertecActivitites)
            {
               TaskItem alreadyExistingTaskItem = null;

                // An activity without a linked task gets a new one; an activity with one goes
                // through the hash check and field mapping.
                if (preparedOutlookTaskItems.ContainsKey(vertecActivity.Id))
                {
                    alreadyExistingTaskItem = preparedOutlookTaskItems[vertecActivity.Id];
                }

               if (alreadyExistingTaskItem != null)
               {
                    if (modifyItems)
                    {
                        if (ModifyTaskInOutlook(alreadyExistingTaskItem, vertecActivity))
                        {
                            synchronizeResult.ItemsChanged += 1;
                        }
                    }
               }
                else
                {
                    if (createItems)
                    {
                        CreateTaskInOutlook(vertecActivity);
                        synchronizeResult.ItemsCreated += 1;
                    }
                }
            }

            //Lösche allle Outlook Tasks mit Aktivitäten, welche in Vertec gelöscht sind
            if (deleteItems)
            {
                // Only tasks found during preparation can be deleted, so a task created in this
                // run is never removed in the same run.
                foreach (KeyValuePair<long, TaskItem> taskPair in preparedOutlookTaskItems)
                {
                    // The Id list is rebuilt for every task, so the cost grows with tasks times
                    // activities.
                    if (!_vertecActivitites.Select(x => x.Id).Contains(taskPair.Key))
                    {
                        taskPair.Value.Delete();
                        synchronizeResult.ItemsDeleted += 1;
                    }
                }
            }

            // All prepared tasks are released after the create, modify and delete passes, because
            // those passes still use them; errors from already deleted items are ignored.
            foreach (KeyValuePair<long, TaskItem> taskPair in preparedOutlookTaskItems)
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(taskPair.Value);
                }
                catch (Exception)
                {
                }
            }

            return synchronizeResult;
        }

        /// <summary>
        /// modifies the already existing outlook item propertis with the corresponding property values given from the vertec activity
        /// </summary>
        /// <param name="alreadyExistingOutlookItem"></param>
        /// <param name="vertecActivity"></param>
        /// <returns>True, when at least one property was modified</returns>
        private bool ModifyTaskInOutlook(TaskItem alreadyExistingOutlookItem, talriVel.MailConnector.SharedDTOs.Activity vertecActivity)
        {
            var hasChanged = MapActivityFromVertecToOutlookTask(vertecActivity, alreadyExistingOutlookItem);

            return hasChanged;
        }

        private bool MapActivityFromVertecToOutlookTask(talriVel.MailConnector.SharedDTOs.Activity vertecActivity, TaskItem item)
        {
            var hasChanged = false;

            var hashUserProperty = item.UserProperties.Find(Constants.UserPropertiesVertecHash);
            if (hashUserProperty != null)
            {
                // A stored hash equal to the activity's hash skips all mapping and the Save; the
                // hash is written only at the end of a successful mapping.
                if (hashUserProperty.Value == vertecActivity.GetHashCode())
                {
                    //if the hash matches, nothing has changed, so return
                    return hasChanged;
                } 
            }

            if (item.Subject != vertecActivity.Titel)
            {
                item.Subject = vertecActivity.Titel;
                hasChanged = true;
            }

            if (item.Body != vertecActivity.Text)
            {
                item.Body = vertecActivity.Text;
                hasChanged = true;
            }

            // DateCompleted is only written when the Complete flag itself changes and the activity
            // has a completion date.
            if (item.Complete != vertecActivity.Erledigt)
            {
                item.Complete = vertecActivity.Erledigt;
                hasChanged = true;
                if (vertecActivity.ErledigtDatum != null && item.DateCompleted != vertecActivity.ErledigtDatum)
                {
                    item.DateCompleted = vertecActivity.ErledigtDatum.Value;
                    hasChanged = true;
                }
            }

            if (vertecActivity.Termin != null)
            {
                if (item.DueDate != vertecActivity.Termin)
                {
                    item.DueDate = vertecActivity.Termin.Value;
                    hasChanged = true;
                }
            }
            else
            {
                // An activity without Termin clears the due date to the configured empty Outlook
                // date instead of leaving the old value.
                if (item.DueDate != Constants.EmptyOutlookDateTime)
                {
                    item.DueDate = Constants.EmptyOutlookDateTime;
                    hasChanged = true;
                }
            }

            // das Feld AdditionalExpressions ist eine Liste (denn Vertec kann ja mehrere Ausdrücke zurückgeben)
            // das muss einzeln auf die Felder gemappt werden
            //
            // mit diesem Mapping stellen sicher, dass die Anzahl der gelieferten Expressions von Vertec auf die Konfiguration passt.
            // ansonsten wir eine Exception geworfen, sodass dies zu korriegieren wäre. 
            if (vertecActivity.AdditionalExpressions != null)
            {
                // The index advances for null entries too, so each expression stays aligned with
                // the config entry at the same position.
                int expressionIndex = 0;
                foreach (string expression in vertecActivity.AdditionalExpressions)
                {
                    // wenn keine Expressions von Vertec geliefert werden, dann ist im Array auch kein String.Empty,
                    // sondern die einzelnen Items sind jeweils null!!!
                    if (expression == null)
                    {
                        //nothing to do here, if no expression was returned from Vertec
                    }
                    else
                    {
                        // A non-null expression beyond the configured maps throws before Save, so
                        // changes made to this item so far are not saved.
                        if (expressionIndex > _config.ExpressionMapsFromVertec.Count - 1)
                        {
                            throw new Exception("More Expressions supplied the configured.");
                        }

                        ExpressionMapFromVertec expressionMapFromVertec = _config.ExpressionMapsFromVertec[expressionIndex];

                        if (expressionMapFromVertec.MapToOutlookField == OutlookField.Anniversary)
                        {
                        }
                        // A Body mapping overwrites the Body already set from Text, so with such a
                        // map the expression wins.
                        if (expressionMapFromVertec.MapToOutlookField == OutlookField.Body)
                        {
                            if (item.Body != expression)
                            {
                                item.Body = expression;
                                hasChanged = true;
                            }
                        }
                    }
                    expressionIndex++;
                }
            }

            // The hash is stored as an integer user property and saved together with the mapped
            // fields in the Save below.
            SetUserProperty(item, Constants.UserPropertiesVertecHash, OlUserPropertyType.olInteger, vertecActivity.GetHashCode());
            item.Save();

            return hasChanged;
        }

        /// <summary>
        /// Returns null for null input; otherwise the bytes of the string converted from UTF-16
        /// into the second encoding.
        /// </summary>
        private static byte[] GetBytes(string sourceString)
        {
            if (sourceString == null)
                return null;

            var source = Encoding.GetEncoding(28591);
            //here we use the utf16 encoding because this is needed 
            //for the second encoding since .net strings are internally utf16 encoded
            var utf16 = Encoding.Unicode;
            var utf16Bytes = utf16.GetBytes(sourceString);
            //here we do the conversion where we start with utf16 bytes. 
            //Note that the first encoding paramenter is always the encoding of the byte array which 
            //contains the char data that you wish to encode. the second parameter is the encoding that you wish
            //to convert into.
            var result = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(1252), utf16Bytes);
            return result;
        }

        /// <summary>
        /// Round-trips the text through the target encoding, so characters it cannot represent come
        /// back as that encoding's fallback replacement; null stays null.
        /// </summary>
        internal static string ChangeUtf8EncodingToVertecTargetEncoding(string sourceString)
        {
            if (sourceString == null)
                return null;

            var targetEncoding = Encoding.GetEncoding(28591);
            //here we use the utf16 encoding because this is needed 
            //for the second encoding since .net strings are internally utf16 encoded
            var utf16 = Encoding.Unicode;

            var utf16Bytes = utf16.GetBytes(sourceString);
            //here we do the conversion where we start with utf16 bytes. 
            //Note that the first encoding paramenter is always the encoding of the byte array which 
            //contains the char data that you wish to encode. the second parameter is the encoding that you wish
            //to convert into.
            var result = Encoding.Convert(utf16, targetEncoding, utf16Bytes);
            // Decoding with the same target encoding keeps the returned string to what the target
            // can carry.
            string stringResult = targetEncoding.GetString(result);
            return stringResult;
        }

        private void CreateTaskInOutlook(talriVel.MailConnector.SharedDTOs.Activity vertecActivity)
        {
            // The new item is added to the tasks folder so that the Restrict query in later runs
            // can find it.
            var taskItem = (TaskItem)_tasksFolder.Items.Add(OlItemType.olTaskItem);

            // The Id is set before mapping because mapping ends with Save, which persists the Id
            // along with the fields.
            SetUserProperty(taskItem, Constants.UserPropertiesVertecId, OlUserPropertyType.olInteger, vertecActivity.Id);

            MapActivityFromVertecToOutlookTask(vertecActivity, taskItem);
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(taskItem);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// prepares the outlook task items an returns a dictwhich contains the corresponding outlook items for each activity.
        /// </summary>
        /// <returns>a dictionary, where the key is the vertec activity id, and the value the corresponding Outlook TaskItem</returns>
        private Dictionary<long, TaskItem> PrepareOutlookTaskItems()
        {
            // Keyed by activity Id, holding the live COM TaskItem for each linked task.
            var retVal = new Dictionary<long, TaskItem>();


            // make sure that Outlook folder has vertecid user property
            if (_tasksFolder.UserDefinedProperties.Find(Constants.UserPropertiesVertecId) == null)
            {
                CreateVertecIdUserPropertyForMapiFolder(_tasksFolder);
            }

            // Only items with an Id above zero are treated as linked; unlinked tasks are never
            // modified or deleted.
            var alreadyExistingEconnectorConnectedItems =
                _tasksFolder.Items.Restrict("[" + Constants.UserPropertiesVertecId + "] > 0");

            // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= alreadyExistingEconnectorConnectedItems.Count; i++)
            {
                // "items typed as TaskItem return null, because the underlying COM object is being released (memory is being released)
                // after a GC cycle or if items is indexed directly"
                // see https://docs.microsoft.com/en-us/dotnet/api/microsoft.office.interop.outlook.application.stopevent?view=outlook-pia#Microsoft_Office_Interop_Outlook_Application_StopEvent
                var item = alreadyExistingEconnectorConnectedItems[i];
                // The restricted items can include non-task items; only TaskItems are linked.
                if (item is TaskItem)
                {
                    var taskItem = (TaskItem)item;

                    var propVertex = taskItem.UserProperties.Find(Constants.UserPropertiesVertecId);
                    if (propVertex != null && propVertex.Value != 0)
                    {
                        // When two tasks carry the same Id, the first one found wins; the others
                        // are neither updated nor deleted.
                        if (!retVal.ContainsKey(propVertex.Value))
                        {
                            retVal.Add(propVertex.Value, taskItem);
                        }
                    }
                }

            }


            return retVal;
        }


        private static void SetUserProperty(TaskItem taskItem, string userPropertyName, OlUserPropertyType type, object value)
        {
            // Add is called on every mapping, with the third argument true so the property is also
            // added to the folder fields; the value is then set on the returned property.
            var taskProperty = taskItem.UserProperties.Add(userPropertyName, type, true);
            taskProperty.Value = value;
        }
    }
}
