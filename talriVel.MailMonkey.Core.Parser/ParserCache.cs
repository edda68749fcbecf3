/*
 * Caches parser results in five separate MemoryCache stores: boolean conditions, string
 * expressions, list expressions, folder contents and SQL queries, each under a string key built
 * from its inputs. Callers are expected to ask a Has method first and call the matching Get only
 * when it returns true, because Has reports false while the cache is off but Get throws. Store
 * methods do nothing while the cache is off, and each entry gets an absolute expiry based on the
 * current retention setting. TurnOff and TurnOn only toggle a shared flag, while Invalidate
 * discards every store.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace talriVel.MailMonkey.Core.Parser
{
    /// <summary>
    /// Carries the three pieces of a SQL query whose joined text forms the key for the SQL cache.
    /// </summary>
    internal class SqlExpressionParts
    {
        internal string ClassName { get; set; }
        internal string WhereClause { get; set; }
        internal string OrderBy { get; set; }
    }

    internal class ParserCache
    {
        /// <summary>
        /// Checked by every Has, Get and Store method; when false, nothing is read from or written
        /// to the stores.
        /// </summary>
        private bool _cacheIsActive;
        /// <summary>
        /// Read at store time, so a change affects only entries stored afterwards.
        /// </summary>
        private int _cacheRetentionInMins;


        private MemoryCache _booleanExpressionCache;
        private MemoryCache _ExpressionCache;
        private MemoryCache _FolderCache;
        private MemoryCache _ListExpressionCache;
        private MemoryCache _SqlExpressionCache;

        /// <summary>
        /// Creates the stores before switching the cache on, so a new instance starts active and
        /// empty.
        /// </summary>
        public ParserCache(int cacheRetentionInMins)
        {
            _cacheRetentionInMins = cacheRetentionInMins;
            Invalidate();
            TurnOn();
        }

        /// <summary>
        /// Leaves the stored entries in place, so entries that have not expired become visible
        /// again after TurnOn.
        /// </summary>
        internal ParserCache TurnOff()
        {
            _cacheIsActive = false;
            return this;
        }

        internal ParserCache TurnOn()
        {
            _cacheIsActive = true;
            return this;
        }

        /// <summary>
        /// Builds fresh MemoryCache instances instead of removing entries, so everything stored
        /// before this call can no longer be found, whether or not the cache is on. The previous
        /// instances are disposed.
        /// </summary>
        internal ParserCache Invalidate()
        {
            _booleanExpressionCache?.Dispose();
            _ExpressionCache?.Dispose();
            _ListExpressionCache?.Dispose();
            _FolderCache?.Dispose();
            _SqlExpressionCache?.Dispose();
            // Passing null settings with ignoreConfigSection true gives each store default limits
            // and keeps any application config section from applying to it.
            _booleanExpressionCache = new MemoryCache("BooleanExpressionCache", null, true);
            _ExpressionCache = new MemoryCache("ExpressionCache", null, true);
            _ListExpressionCache = new MemoryCache("ListExpressionCache", null, true);
            _FolderCache = new MemoryCache("FolderCache", null, true);
            _SqlExpressionCache = new MemoryCache("SqlCache", null, true);

            return this;
        }

        /// <summary>
        /// Returns false rather than throwing when the cache is off, which keeps the Has-then-Get
        /// pattern from reaching the exception in GetBooleanExpression.
        /// </summary>
        internal bool HasBooleanExpression(long baseObjectId, string conditionExpression)
        {
            if (_cacheIsActive)
            {
                string key = GetCacheKey(baseObjectId, conditionExpression);
                return _booleanExpressionCache.Contains(key);
            }
            return false;
        }
        internal bool GetBooleanExpression(long baseObjectId, string conditionExpression)
        {
            if (_cacheIsActive)
            {
                string key = GetCacheKey(baseObjectId, conditionExpression);
                // Unboxes the bool that StoreBooleanExpression put under the same key.
                return (bool) _booleanExpressionCache.Get(key);
            }
            throw new Exception("ParserCache.GetBooleanExpression called while cache is turned off.");
        }

        internal void SetRetentionTimeInMins(int minutes)
        {
            _cacheRetentionInMins = minutes;
        }

        internal void StoreBooleanExpression(long baseObjectId, string conditionExpression, bool conditionResult)
        {
            if (!_cacheIsActive)
            {
                return;
            }

            string key = GetCacheKey(baseObjectId, conditionExpression);
            // The expiry is absolute, so an entry stored with a retention of 10 expires 10 minutes
            // later however often it is read.
            var expiry = DateTimeOffset.Now.AddMinutes(_cacheRetentionInMins);

            _booleanExpressionCache.Set(key, conditionResult, expiry);
        }

        private string GetFolderCacheKey(long folderId,string sortorder,string oclSortOrder,string oclSortDir)
        {
            // Folder 7 with sort order "name", empty OCL sort order and direction "asc" gives the
            // key "7_name__asc".
            return $"{folderId}_{sortorder}_{oclSortOrder}_{oclSortDir}";
        }

        private string GetCacheKey(long baseObjectId, string conditionExpression)
        {
            // Object 42 with expression "a > b" gives "42_a > b"; the boolean, expression and list
            // caches share this key format but keep separate stores.
            return string.Format("{0}_{1}", baseObjectId, conditionExpression);
        }

        private string GetSqlCacheKey(SqlExpressionParts parts)
        {
            // Null parts throw here, while a null field becomes empty, so ClassName "Mail",
            // WhereClause "x=1" and OrderBy null give "Mail_x=1_".
            return parts.ClassName+"_"+parts.WhereClause+"_"+parts.OrderBy;
        }

        internal bool HasExpression(long baseObjectId, string expression)
        {
            if (_cacheIsActive)
            {
                string key = GetCacheKey(baseObjectId, expression);
                return _ExpressionCache.Contains(key);
            }
            return false;
        }

        internal bool HasFolder(long folderId,string sortOrder,string oclSortOrder,string oclSortDir)
        {
            if (_cacheIsActive)
            {
                string key = GetFolderCacheKey(folderId,sortOrder,oclSortOrder,oclSortDir);
                return _FolderCache.Contains(key);
            }
            return false;
        }

        internal List<long> GetFolder(long folderId, string sortOrder, string oclSortOrder, string oclSortDir)
        {
            if (_cacheIsActive)
            {
                string key = GetFolderCacheKey(folderId, sortOrder, oclSortOrder, oclSortDir);
                // Returns the same list instance that was stored, so a caller that changes it also
                // changes the cached entry.
                return (List<long>) _FolderCache.Get(key);
            }
            throw new Exception("ParserCache.GetFolder called while cache is turned off.");
        }

        internal void StoreFolder(long folderId, string sortOrder, string oclSortOrder, string oclSortDir, List<long> contentObjects)
        {
            if (!_cacheIsActive)
            {
                return;
            }

            string key = GetFolderCacheKey(folderId,sortOrder,oclSortOrder,oclSortDir);
            var expiry = DateTimeOffset.Now.AddMinutes(_cacheRetentionInMins);

            // MemoryCache rejects null values, so a null result is stored as an empty list and
            // later reads as an empty folder rather than as a miss.
            if (contentObjects==null)
            {
                contentObjects = new List<long>();
            }

            // Set replaces any existing entry under the key and resets its expiry.
            _FolderCache.Set(key, contentObjects, expiry);
        }



        internal string GetExpression(long baseObjectId, string expression)
        {
            if (_cacheIsActive)
            {
                string key = GetCacheKey(baseObjectId, expression);
                // Gives an empty string for a result that was stored as null, because
                // StoreExpression converts null before storing.
                return (string)_ExpressionCache.Get(key);
            }
            throw new Exception("ParserCache.GetExpression called while cache is turned off.");
        }

        internal void StoreExpression(long baseObjectId, string expression, string expressionResult)
        {
            if (!_cacheIsActive)
            {
                return;
            }

            string key = GetCacheKey(baseObjectId, expression);
            var expiry = DateTimeOffset.Now.AddMinutes(_cacheRetentionInMins);

            // Converted for the same reason as in StoreFolder: MemoryCache cannot hold a null
            // value.
            if (expressionResult == null)
            {
                expressionResult = string.Empty;
            }

            _ExpressionCache.Set(key, expressionResult, expiry);
        }

        internal bool HasListExpression(long baseObjectId, string expression)
        {
            if (_cacheIsActive)
            {
                string key = GetCacheKey(baseObjectId, expression);
                return _ListExpressionCache.Contains(key);
            }
            return false;
        }

        /// <summary>
        /// The key depends only on the three string parts, so two queries with equal text share one
        /// entry.
        /// </summary>
        internal bool HasSqlExpression(SqlExpressionParts parts)
        {
            if (_cacheIsActive)
            {
                string key = GetSqlCacheKey(parts);
                return _SqlExpressionCache.Contains(key);
            }
            return false;
        }


        internal List<long> GetListExpression(long baseObjectId, string expression)
        {
            if (_cacheIsActive)
            {
                string key = GetCacheKey(baseObjectId, expression);
                // The cast returns the stored list instance itself.
                return (List<long>)_ListExpressionCache.Get(key);
            }
            throw new Exception("ParserCache.GetSqlExpression called while cache is turned off.");
        }
        internal List<long> GetSqlExpression(SqlExpressionParts parts)
        {
            if (_cacheIsActive)
            {
                string key = GetSqlCacheKey(parts);
                return (List<long>)_SqlExpressionCache.Get(key);
            }
            throw new Exception("ParserCache.GetSqlExpression called while cache is turned off.");
        }

        internal void StoreListExpression(long baseObjectId, string expression, List<long> expressionListResult)
        {
            if (!_cacheIsActive)
            {
                return;
            }

            string key = GetCacheKey(baseObjectId, expression);
            var expiry = DateTimeOffset.Now.AddMinutes(_cacheRetentionInMins);

            // A null result becomes an empty list so that it can be stored, and it reads back as
            // an empty list.
            if (expressionListResult == null)
            {
                expressionListResult = new List<long>();
            }

            _ListExpressionCache.Set(key, expressionListResult, expiry);
        }

        internal void StoreSqlExpression(SqlExpressionParts parts, List<long> expressionSqlResult)
        {
            if (!_cacheIsActive)
            {
                return;
            }

            string key = GetSqlCacheKey(parts);
            // Uses the same absolute expiry rule as the other stores.
            var expiry = DateTimeOffset.Now.AddMinutes(_cacheRetentionInMins);

            if (expressionSqlResult == null)
            {
                expressionSqlResult = new List<long>();
            }

            // Replaces any earlier result stored for the same query text.
            _SqlExpressionCache.Set(key, expressionSqlResult, expiry);
        }
    }
}
