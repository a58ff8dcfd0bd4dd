// A rig that answered the pool's discovery.
class RigFound { public string Ip = string.Empty, Name = string.Empty, AppSha = string.Empty, Ver = string.Empty; public int Port; public bool Trusted; }
