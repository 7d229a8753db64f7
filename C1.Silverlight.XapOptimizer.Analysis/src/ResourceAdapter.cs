using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml;
using System.Xml.Linq;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.Analysis
{
	/// <summary>
	/// Adapter class for resources of a <see cref="AssemblyDefinition"/>.
	/// </summary>
	public sealed class ResourceAdapter
	{
		private List<ResourceAdapter> _owner;
		private Mono.Collections.Generic.Collection<Resource> _resourceCollection;
		private EmbeddedResource _resource;
		private string _name;
		private object _resourceData;
		private object _data;

		/// <summary>
		/// Creates a collection of <see cref="ResourceAdapter"/> objects within specified <see cref="AssemblyDefinition"/>.
		/// </summary>
		/// <param name="assembly">A <see cref="AssemblyDefinition"/> to search.</param>
		/// <returns>A <see cref="List&lt;ResourceAdapter&gt;"/> object.</returns>
		public static List<ResourceAdapter> CreateResourceAdapterCollection(AssemblyDefinition assembly)
		{
			var resources = assembly.MainModule.Resources;
			var adapters = new List<ResourceAdapter>();
			foreach (var resource in resources)
			{
				var embeddedResource = resource as EmbeddedResource;
				if (embeddedResource == null)
					continue;
				// A name ending in ".resources" is read as a keyed resource set, and each key
				// becomes its own adapter sharing the same EmbeddedResource.
				if (embeddedResource.Name.EndsWith(".resources"))
				{
					// embeddedResource is multidata resource (keyed data resource)
					var stream = embeddedResource.GetResourceStream();
					// Every adapter gets the shared list, so a later rewrite can redirect all
					// siblings that point at the same EmbeddedResource.
					var resourceReader = new ResourceReader(stream);
					var entries = resourceReader.GetEnumerator();
					while (entries.MoveNext())
					{
						// Make ResourceAdapter corresponding to embedded data
						adapters.Add(new ResourceAdapter(adapters, resources, embeddedResource, entries.Key.ToString(), entries.Value));
					}
				}
				else
				{
					// embeddedResource is not multidata resource
					adapters.Add(new ResourceAdapter(adapters, resources, embeddedResource));
				}
			}
			return adapters;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResourceAdapter"/>.
		/// </summary>
		/// <param name="owner">Owner of the <see cref="ResourceAdapter"/> to be created.</param>
		/// <param name="collection">Resource collection of a <see cref="AssemblyDefinition"/>.</param>
		/// <param name="resource">Adapted <see cref="Resource"/>.</param>
		private ResourceAdapter(List<ResourceAdapter> owner, Mono.Collections.Generic.Collection<Resource> collection, EmbeddedResource resource)
		{
			if (resource == null)
				throw new ArgumentNullException("resource");

			this._owner = owner;
			this._resource = resource;
			this._name = resource.Name;
			this._resourceCollection = collection;
			Init();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResourceAdapter"/>.
		/// </summary>
		/// <param name="owner">Owner of the <see cref="ResourceAdapter"/>.</param>
		/// <param name="collection">Resource collection of a <see cref="AssemblyDefinition"/>.</param>
		/// <param name="resource">Adapted <see cref="Resource"/>.</param>
		/// <param name="innerResourceKey">A key of multidata resource.</param>
		/// <param name="innerResourceValue">A value of multidata resource.</param>
		private ResourceAdapter(List<ResourceAdapter> owner, Mono.Collections.Generic.Collection<Resource> collection, EmbeddedResource resource, string innerResourceKey, object innerResourceValue)
		{
			if (resource == null)
				throw new ArgumentNullException("resource");

			this._owner = owner;
			this._resource = resource;
			// For an item of a keyed resource the adapter's Name is the inner key, not the
			// embedded resource name.
			this._name = innerResourceKey;
			this._resourceData = innerResourceValue;
			this._resourceCollection = collection;
			Init();
		}

		/// <summary>
		/// Gets a value that indicates whether this is a multidata resource.
		/// </summary>
		public bool IsMultiDataResource
		{
			get
			{
				return _resource.Name.EndsWith(".resources");
			}
		}

		/// <summary>
		/// Gets a value that indicates whether this is XAML.
		/// </summary>
		public bool IsXaml
		{
			get
			{
				return _data is XElement;
			}
		}

		/// <summary>
		/// Gets resource key.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
		}

		private void Init()
		{
			// XAML detection is by the ".xaml" suffix; content that fails to parse falls through
			// and is kept as raw data, so IsXaml is then false.
			if (IsMultiDataResource)
			{
				// _resourceData is an item of multidata resource
				if (_name.EndsWith(".xaml"))
				{
					// this seems to be XML data
					var stream = (Stream)_resourceData;
					// The stream is rewound because it may already have been read.
					stream.Seek(0, SeekOrigin.Begin);
					var xmlReader = new XmlTextReader(stream);
					// Clearing the resolver stops the reader from fetching external DTDs or
					// entities while loading.
					xmlReader.XmlResolver = null;
					try
					{
						this._data = XElement.Load(xmlReader);
						return;
					}
					catch (XmlException)
					{
						// XML validation Error
					}
				}
				this._data = _resourceData;
			}
			else
			{
				// not a multidata resource
				if (_name.EndsWith(".xaml"))
				{
					// resourceData is XML data
					var stream = _resource.GetResourceStream();
					stream.Seek(0, SeekOrigin.Begin);
					var xmlReader = new XmlTextReader(stream);
					xmlReader.XmlResolver = null;
					try
					{
						this._data = XElement.Load(xmlReader);
						return;
					}
					catch (XmlException)
					{
						// XML validation Error
					}
				}
				this._data = _resource.GetResourceData();
			}
		}

		private void UpdateResource(EmbeddedResource newResource)
		{
			this._resourceCollection.Remove(this._resource);
			// All adapters built from the same keyed resource point at the old object; without
			// this they would go on reading and rewriting the removed one.
			this._owner.Where(adapter => adapter._resource == this._resource).ToList().ForEach(adapter => adapter._resource = newResource);
			// A null newResource only removes the resource, which is how Remove deletes a whole
			// embedded resource.
			if (newResource != null)
				this._resourceCollection.Add(newResource);
		}

		/// <summary>
		/// Gets data of this resource.
		/// </summary>
		/// <returns><see cref="Stream"/> data for binary or <see cref="XElement"/> for XAML or multidata element data.</returns>
		public object GetResourceData()
		{
			return this._data;
		}

		/// <summary>
		/// Sets data of this resource.
		/// </summary>
		/// <param name="data"><see cref="Stream"/>  data for binary or <see cref="XElement"/> for XAML or multidata element data.</param>
		public void SetResourceData(object data)
		{
			byte[] resourceData;
			if (this.IsMultiDataResource)
			{
				// A keyed resource cannot be patched in place, so the whole set is rewritten with
				// the one key replaced and all others copied.
				var stream = new MemoryStream();
				var resourceWriter = new ResourceWriter(stream);
				var resourceStream = _resource.GetResourceStream();
				var resourceReader = new ResourceReader(resourceStream);
				var entries = resourceReader.GetEnumerator();
				while (entries.MoveNext())
				{
					if (entries.Key.ToString() == this.Name)
					{
						// IsXaml reflects how the current data was loaded, so data must then be an
						// XElement or the cast throws.
						if (this.IsXaml)
						{
							// Updating multidata resource by XAML
							var xaml = (XElement)data;
							var newStream = new MemoryStream();
							var textWriter = new XmlTextWriter(newStream, null);
							xaml.Save(textWriter);
							textWriter.Flush();
							newStream.Seek(0, SeekOrigin.Begin);
							resourceWriter.AddResource(this.Name, newStream);
						}
						else
						{
							resourceWriter.AddResource(this.Name, data);
						}
					}
					else
					{
						// When value is stream data, copy it to a MemoryStream
						if (entries.Value is Stream)
						{
							// Stream values are copied into fresh MemoryStreams so the writer
							// holds its own copy once the reader's stream is gone.
							var valueStream = (Stream)entries.Value;
							valueStream.Seek(0, SeekOrigin.Begin);
							var buffer = new byte[valueStream.Length];
							valueStream.Read(buffer, 0, (int)valueStream.Length);
							resourceWriter.AddResource(entries.Key.ToString(), new MemoryStream(buffer));
						}
						else
						{
							resourceWriter.AddResource(entries.Key.ToString(), entries.Value);
						}
					}
				}
				// Generate must run before the buffer is read back; otherwise the stream holds no
				// complete resource set.
				resourceWriter.Generate();
				stream.Seek(0, SeekOrigin.Begin);
				resourceData = new byte[stream.Length];
				stream.Read(resourceData, 0, (int)stream.Length);
			}
			else
			{
				// Not a multidata resource
				if (this.IsXaml)
				{
					var xaml = (XElement)data;
					var newStream = new MemoryStream();
					var textWriter = new XmlTextWriter(newStream, null);
					xaml.Save(textWriter);
					textWriter.Flush();
					newStream.Seek(0, SeekOrigin.Begin);
					resourceData = new byte[newStream.Length];
					newStream.Read(resourceData, 0, (int)newStream.Length);
				}
				else
				{
					// For a non-XAML single resource the data must be a byte array; a Stream would
					// fail this cast.
					resourceData = (byte[])data;
				}
			}
			// A new EmbeddedResource keeps the name and attributes and replaces the old one in the
			// module.
			this.UpdateResource(new EmbeddedResource(_resource.Name, _resource.Attributes, resourceData));
			this._data = data;
		}

		/// <summary>
		/// Removes this <see cref="Resource"/>.
		/// </summary>
		public void Remove()
		{
			if (this.IsMultiDataResource)
			{
				var stream = new MemoryStream();
				var resourceWriter = new ResourceWriter(stream);
				var resourceStream = _resource.GetResourceStream();
				var resourceReader = new ResourceReader(resourceStream);
				// Entries are copied as raw type name and bytes, so values are not deserialized
				// and their types need not be loadable.
				foreach (System.Collections.DictionaryEntry entry in resourceReader)
				{
					var key = (string)entry.Key;
					if (key == this.Name)
					{
						continue;
					}
					string typeName;
					byte[] data;
					resourceReader.GetResourceData(key, out typeName, out data);
					resourceWriter.AddResourceData(key, typeName, data);
				}
				resourceWriter.Generate();
				stream.Seek(0, SeekOrigin.Begin);
				var resourceData = new byte[stream.Length];
				stream.Read(resourceData, 0, (int)stream.Length);
				// Removing one key still rewrites the whole set; an emptied set is kept as an
				// empty resource, not removed.
				this.UpdateResource(new EmbeddedResource(_resource.Name, _resource.Attributes, resourceData));
			}
			else
			{
				this.UpdateResource(null);
			}
		}
	}
}
