SIMISA@@@@@@@@@@JINX0w0t______

Tr_Worldfile (
	TrackObj (
		UiD ( 7 )
		SectionIdx ( 0 )
		FileName ( A1tPnt5dLft.s )
		Position ( -500 0 0 )
		QDirection ( 0 0 0 1 )
	)
	Static (
		UiD ( 20 )
		FileName ( Farola.s )
		Position ( -800 0 6 )
		QDirection ( 0 0 0 1 )
	)
	Static (
		UiD ( 21 )
		FileName ( Farola.s )
		Position ( -700 0 6 )
		QDirection ( 0 0 0 1 )
	)
	Static (
		UiD ( 22 )
		FileName ( Caseta.s )
		Position ( -750 0 15 )
		QDirection ( 0 0 0 1 )
	)
	Signal (
		UiD ( 30 )
		SignalUnits ( 1 SignalUnit ( 0 TrItemId ( 0 4 ) ) )
		FileName ( SemEntrada.s )
		Position ( -520 0 -3 )
		QDirection ( 0 0 0 1 )
	)
	Signal (
		UiD ( 31 )
		SignalUnits ( 1 SignalUnit ( 0 TrItemId ( 0 5 ) ) )
		FileName ( SemSalida.s )
		Position ( -450 0 3 )
		QDirection ( 0 0 0 1 )
	)
	LevelCr (
		UiD ( 40 )
		TrItemId ( 0 9 )
		FileName ( PasoNivel.s )
		Position ( -350 0 0 )
		QDirection ( 0 0 0 1 )
	)
)
