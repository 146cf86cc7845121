/*
 * Wraps a payload with the ErrorList that InitializeAsync stores when a web request fails.
 */
namespace Gallerel.EnterpriseApi.Models
{
    public class Entity<T>
    {
        public T Data { get; set; }

        public ErrorList Errors { get; set; }
    }
}
