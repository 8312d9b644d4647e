window.SolvoMex=window.SolvoMex||{};window.SolvoMex.Accelerated=true;
