using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// Marks an instance that has already been dressed by <see cref="Looks.Apply"/>.
/// </summary>
public class U5Look : MonoBehaviour { }
