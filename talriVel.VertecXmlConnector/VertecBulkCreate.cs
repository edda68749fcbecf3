/*
 * Sends created objects in packages. Each added object goes into one shared VertecCreateOrUpdate,
 * and once the count reaches the package size the batch is executed, checked and cleared. Commit
 * sends whatever is left, so callers must call it after the last AddObject or the final partial
 * batch is never sent.
 */
using System.Collections.Generic;

namespace talriVel.VertecXmlConnector
{
	public class VertecBulkCreate
	{
		private VertecCreateOrUpdate _create;
		private int _packageSize;
		private Dictionary<string, VertecFieldType> _fields = new Dictionary<string, VertecFieldType>();
		private int _objectCount;

		public VertecBulkCreate(Connector connector, int packageSize)
		{
			_create = connector.Create();
			_packageSize = packageSize;
		}

		public VertecBulkCreate AddField(string name, VertecFieldType fieldType)
		{
			_create.AddField(name, fieldType);
			_fields.Add(name, fieldType);
			return this;
		}

		public VertecBulkCreate AddField(string name, VertecFieldType fieldType, VertecFieldType subFieldType)
		{
			_create.AddField(name, fieldType, subFieldType);
			_fields.Add(name, fieldType);
			return this;
		}

		public VertecBulkCreate AddObject(VertecObject vtcObject)
		{
			_objectCount++;
			_create.AddObject(vtcObject);

			if (_objectCount >= _packageSize)
			{
				Execute();
			}

			return this;
		}

		private void Execute()
		{
			var result = _create.Execute();

			// If fewer results come back than objects were sent, the exception leaves the count
			// and queued objects as they were.
			if (result.Results.Count < _objectCount)
			{
				throw new VertecXmlConnectorException("There were fewer objects created than requested!");
			}

			_objectCount = 0;

			_create.ClearObjects();
		}

		public VertecBulkCreate Commit()
		{
			if (_objectCount > 0)
			{
				Execute();
			}
			return this;
		}
	}
}
