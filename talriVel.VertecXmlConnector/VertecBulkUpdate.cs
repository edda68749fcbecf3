/*
 * Sends updated objects in packages: they accumulate in one shared update request and go out when
 * the count reaches the package size. Commit sends the remainder and must follow the last
 * AddObject.
 */
using System.Collections.Generic;

namespace talriVel.VertecXmlConnector
{
	public class VertecBulkUpdate
	{
		private VertecCreateOrUpdate _update;
		private int _packageSize;
		private Dictionary<string, VertecFieldType> _fields = new Dictionary<string, VertecFieldType>();
		private int _objectCount;

		public VertecBulkUpdate(Connector connector, int packageSize)
		{
			_update = connector.Update();
			_packageSize = packageSize;
		}

		public VertecBulkUpdate AddField(string name, VertecFieldType fieldType)
		{
			_update.AddField(name, fieldType);
			_fields.Add(name, fieldType);
			return this;
		}

		public VertecBulkUpdate AddField(string name, VertecFieldType fieldType, VertecFieldType subFieldType)
		{
			_update.AddField(name, fieldType, subFieldType);
			_fields.Add(name, fieldType);
			return this;
		}

		public VertecBulkUpdate AddObject(VertecObject vtcObject)
		{
			_objectCount++;
			_update.AddObject(vtcObject);

			if (_objectCount >= _packageSize)
			{
				ExecuteUpdate();
			}

			return this;
		}

		private void ExecuteUpdate()
		{
			// The response is not compared with the number of objects sent; if Execute throws, the
			// count and queued objects stay as they were.
			var result = _update.Execute();
			
			_objectCount = 0;

			_update.ClearObjects();
		}

		public VertecBulkUpdate Commit()
		{
			if (_objectCount > 0)
			{
				ExecuteUpdate();

			}
			return this;
		}
	}
}
