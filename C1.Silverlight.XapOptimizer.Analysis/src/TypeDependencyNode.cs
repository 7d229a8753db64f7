using System;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.Analysis
{
	/// <summary>
	/// Represents .NET type reference.
	/// </summary>
	public class TypeDependencyNode : DependencyNode
	{
		/// <summary>
		/// Gets a <see cref="TypeDefinition"/> for this instance.
		/// </summary>
		public TypeDefinition Type { get; private set; }

		/// <summary>
		/// Initializes a new instance of <see cref="TypeDependencyNode"/> with specified type.
		/// </summary>
		/// <param name="type">A <see cref="TypeDefinition"/> represents type.</param>
		public TypeDependencyNode(TypeDefinition type)
		{
			Type = type;
		}

		/// <summary>
		/// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
		/// </returns>
		public override string ToString()
		{
			// Used for display of the node, through the type's own name.
			return Type.ToString();
		}
	}
}
