namespace Valdarex.Auth.Abstractions
{
    // El resto del sistema solo conoce esta interfaz: cambiar el algoritmo de hash no toca el
    // servicio de login.
    public interface IPasswordHasher
    {
        string Hash(string password);
        bool Verify(string password, string hash);
    }
}
