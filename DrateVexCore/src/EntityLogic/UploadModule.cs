/*
 * Pushes rows of a sheet, held as a two-dimensional array indexed from 1 with headers in row 1, to
 * the Evnovo API as Note or Form entities, and mirrors the results into the local Database.
 * UploadToEvnovo checks the headers through CheckSheet, then walks the data rows and runs PushRow
 * on each, one at a time. PushRow creates an entity when the row's id cell gives no Guid;
 * otherwise it compares the row with the locally stored entity and sends an update only for
 * changed properties. The generic helpers dispatch on Note or Form to the matching Database
 * collection or API call, and each result is written back into the same array.
 */
using Evnovo.Api.Http;
using Evnovo.Api.Http.Utils;
using Evnovo.Api.Model.Annotations;
using DrateVex.Core.EntityLogic.Annotations;
using DrateVex.Core.Helpers;
using DrateVex.Core.SheetLogic.Modules;
using static DrateVex.Core.Helper.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DrateVex.Core.EntityLogic
{
    public class UploadModule<T> where T : Evnovo.Api.Model.Entity
    {
        /// <summary>
        /// Cleared at the start of each UploadToEvnovo call; a fifth entry stops the upload.
        /// </summary>
        public List<UploadModuleError> Errors { get; private set; }

        public int CreatedEntities { get; private set; }

        public int UpdatedEntities { get; private set; }

        public bool Aborted { get; private set; }

        ApiRequest ApiInstance;

        Database Database;

        EntityLogicInterface<T> EntityInterface;

        Action<string> ProgressCallback;

        /// <summary>
        /// Number of cells copied from each sheet row into the array passed to PushRow; set again
        /// at the start of each upload.
        /// </summary>
        int NumColumns;

        public UploadModule(ApiRequest apiInstance, Database database, EntityLogicInterface<T> entityInterface, Action<string> progressCallback)
        {
            ApiInstance = apiInstance;
            Database = database;
            EntityInterface = entityInterface;
            ProgressCallback = progressCallback;
        }

        /// <summary>
        /// Data starts at row 2 because row 1 holds headers. The loop ends after the last row, on
        /// cancellation, or once Aborted is set. A failed header check throws before any row is
        /// sent.
        /// </summary>
        public void UploadToEvnovo(CancelationToken cancelToken, dynamic[,] sheetContent)
        {
            NumColumns = EntityInterface.ColumnCount();

            Errors = new List<UploadModuleError>();
            CreatedEntities = 0;
            UpdatedEntities = 0;
            Aborted = false;

            ProgressCallback("Check headers");

            if (CheckSheet(sheetContent))
            {
                Dictionary<int, Exception> caughtExceptions = new Dictionary<int, Exception>();
                
                for (int row = 2; row <= sheetContent.GetLength(0) && !Aborted && !cancelToken.Cancel; row++)
                {
                    object[] rowData = new object[NumColumns];
                    var invalidRow = true;
                    
                    // Sheet columns 1..NumColumns map to rowData indices 0..NumColumns-1; a row
                    // whose cells are all null is skipped and not counted.
                    for (int column = 0; column < NumColumns; column++)
                    {
                        var value = sheetContent[row, column + 1];
                        rowData[column] = value;
                        if (value != null)
                        {
                            invalidRow = false;
                        }
                    }

                    if (invalidRow)
                    {
                        continue;
                    }
                       
                    try
                    {
                        // Wait runs the async push synchronously, so rows go out one at a time;
                        // Wait wraps failures in an AggregateException, which is why the catch
                        // records the inner exception.
                        var task = PushRow(rowData, sheetContent, row);
                        task.Wait();

                    }
                    catch (Exception ex)
                    {
                        //add error, use inner exception
                        Errors.Add(new UploadModuleError(row, ex.InnerException));
                        Common.Logger.Debug("Upload exception", ex.InnerException);

                        caughtExceptions.Add(row + 2, ex.InnerException);
                        ProgressCallback($"{row} lines read: {CreatedEntities} created, {UpdatedEntities} updated, {Errors.Count()} errors");
                    }

                    // Checked after every non-empty row, so the row that adds the fifth error is
                    // the last one processed: errors on rows 3, 7, 9, 12 and 15 stop the loop
                    // after row 15.
                    if (Errors.Count == 5)
                    {
                        Aborted = true;
                    }
                }
            }
            else
            {
                throw new Exception(Translation.SHEET_NOT_COMPATIBLE);
            }
        }

        /// <summary>
        /// TryParse leaves Guid.Empty when the id cell does not parse, so such rows are created
        /// rather than updated. On success the server's version of the entity overwrites the row in
        /// data, so the caller's array shows assigned ids and server-side values.
        /// </summary>
        async private Task PushRow(dynamic[] rowData, object[,] data, int row)
        {
            var id = new Guid();
            Guid.TryParse(rowData[EntityLogicInterface<NoteBase>.ColId], out id);

            // Reports every 50th row (50, 100, 150, ...), in addition to the report after each
            // create or update.
            if (row % 50 == 0)
            {
                ProgressCallback($"{row} lines read: {CreatedEntities} created, {UpdatedEntities} updated, {Errors.Count()} errors");
            }

            T uploadResult = default(T);
            if (id == Guid.Empty)
            {
                //Create Entity
                var entityToUpload = EntityInterface.FromExcelRow(Database, rowData);
                uploadResult = await CreateEntityGeneric(entityToUpload);
                // The counter is incremented inside the message, so the report already includes
                // this entity.
                ProgressCallback($"{row} lines read: {++CreatedEntities} created, {UpdatedEntities} updated, {Errors.Count()} errors");

                UpsertGeneric(uploadResult);
            }
            else
            {
                //Update entity
                //find by id, ajust all entries of newly read in entity and update it
                var uploadedType = typeof(T);
                // For the NoteBase sheet the row's type cell picks the concrete type to look up;
                // any other text throws, and the caller records that row as an error.
                if (typeof(T) == typeof(NoteBase))
                {
                    string typeName = rowData[NoteBaseLogic.ColType];
                    if (typeName == "Point")
                    {
                        uploadedType = typeof(Note);
                    }
                    else if (typeName == "Form")
                    {
                        uploadedType = typeof(Form);
                    }
                    else
                    {
                        throw new Exception("Unknown type: " + typeName);
                    }
                }

                // The existing entity comes from the local Database, not the API, so its row form
                // is what the sheet row is compared against.
                T existingEntity = FindbyIdGeneric(id, uploadedType);
                EntityInterface.LocalPathToLoad(Database, existingEntity);
                var existingArray = EntityInterface.ToExcelRow(Database, existingEntity);

                var modifiedProperties = EntityInterface.ModifiedProperties(rowData, existingArray).ToArray();

                // A row identical to the stored entity sends no request and leaves uploadResult
                // null, so nothing is written back and no counter changes.
                if (modifiedProperties.Any())
                {
                    T entityToUpload = EntityInterface.FromExcelRow(Database, rowData);
                    // Only the properties found to differ are marked on the entity sent for
                    // update.
                    entityToUpload.ModifiedProperties = modifiedProperties;
                    uploadResult = await UpdateEntityGeneric(entityToUpload);
                    ProgressCallback($"{row} lines read: {CreatedEntities} created, {++UpdatedEntities} updated, {Errors.Count()} errors");

                    UpsertGeneric(uploadResult);
                }
            }

            //Write back all values
            //refresh object
            if (uploadResult != null)
            {
                EntityInterface.LocalPathToLoad(Database, uploadResult);
                var flattened = EntityInterface.ToExcelRow(Database, uploadResult);
                // flattened is indexed from 0 while data is indexed from 1, so element i-1 goes to
                // column i.
                for (int i = 1; i <= flattened.Length; ++i)
                {
                    data[row, i] = flattened[i - 1];
                }
            }
        }

        /// <summary>
        /// Header row 1 must match ColumnHeaders in order and in count: with headers A, B, C, a
        /// sheet with columns A, B fails the first test, and one with A, B, C, D fails at column 4.
        /// </summary>
        bool CheckSheet(dynamic[,] sheetContent)
        {
            var columnHeaders = EntityInterface.ColumnHeaders();

            // Every sheet column must match its expected header in order; an extra or a missing
            // column fails the check.
            if (sheetContent.GetLength(1) < columnHeaders.Count()) return false;
            for (int column = 1; column <= sheetContent.GetLength(1); column++)
            {
                if (column > columnHeaders.Count() || sheetContent[1, column] != columnHeaders[column - 1])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stores an entity in the local collection for its runtime type; any type other than Note
        /// or Form throws.
        /// </summary>
        void UpsertGeneric(T entity)
        {
            if (entity is Note)
            {
                Database.Notes.Upsert(entity as Note);
            }
            else if (entity is Form)
            {
                Database.Forms.Upsert(entity as Form);
            }
            else
            {
                throw new InvalidOperationException("Type: " + entity.GetType().ToString() + " not supported");
            }
        }

        /// <summary>
        /// Picks the collection by the passed Type rather than by T, because for NoteBase the
        /// concrete type is known only from the row.
        /// </summary>
        T FindbyIdGeneric(Guid id, Type entityType)
        {
            if (entityType == typeof(Form))
            {
                var form = Database.Forms.Find(x => x.Id == id).ExistOrThrow("Form ID", id.ToString());
                return form as T;
            }
            else if (entityType == typeof(Note))
            {
                var note = Database.Notes.Find(x => x.Id == id).ExistOrThrow("Point ID", id.ToString());
                return note as T;
            }
            else
            {
                throw new InvalidOperationException("Type: " + entityType.ToString() + " not supported");
            }
        }

        /// <summary>
        /// Creates the entity through the API in its own project and casts the result back to T; an
        /// exception from the call reaches PushRow's caller and becomes a row error.
        /// </summary>
        async Task<T> CreateEntityGeneric(T entity)
        {
            if (entity is Note)
            {
                var created = await ApiInstance.CreateEntity<Note>(entity as Note, (entity as Note).Project.Id);
                return created as T;
            }
            else if (entity is Form)
            {
                var created = await ApiInstance.CreateEntity<Form>(entity as Form, (entity as Form).Project.Id);
                return created as T;
            }
            else
            {
                throw new InvalidOperationException("Type: " + entity.GetType().ToString() + " not supported");
            }
        }

        /// <summary>
        /// Same dispatch as CreateEntityGeneric, but sends an update, which carries the
        /// ModifiedProperties set in PushRow.
        /// </summary>
        async Task<T> UpdateEntityGeneric(T entity)
        {
            if (entity is Note)
            {
                var updated = await ApiInstance.UpdateEntity<Note>(entity as Note, (entity as Note).Project.Id);
                return updated as T;
            }
            else if (entity is Form)
            {
                var updated = await ApiInstance.UpdateEntity<Form>(entity as Form, (entity as Form).Project.Id);
                return updated as T;
            }
            else
            {
                throw new InvalidOperationException("Type: " + entity.GetType().ToString() + " not supported");
            }
        }
    }
}
