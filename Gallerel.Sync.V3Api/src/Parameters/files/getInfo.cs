/*
 * File info parameters: the inherited fileId plus an Optional list of field names.
 */
using System;
using System.Collections.Generic;

using Gallerel.Sync.V3Api.Parameters;

namespace Gallerel.Sync.V3Api.Parameters.files
{
    [Serializable]
    public class getInfo : fileBase
    {
        [Optional]
        public List<string> return_fields;
    }
}
