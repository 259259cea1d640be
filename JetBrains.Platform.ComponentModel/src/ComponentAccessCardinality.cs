/*
 * Three-level count of how often a component was accessed: none, once, or more than once.
 */
namespace JetBrains.Application
{
  internal enum ComponentAccessCardinality
  {
    Unaccessed,
    Single,
    Multiple
  }
}
