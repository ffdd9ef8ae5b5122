"""The engine's Python side: the kernel the Script panel runs scripts in, and the call that reaches
the engine from a script (lapinbim.call)."""

from .engine import call, EngineError

__all__ = ["call", "EngineError"]
